/*
 * An event announcing which settings targets are now selected in the tree. Because of params, a
 * call with no arguments yields an empty array rather than null. A caller can still pass null
 * explicitly. The event gives no summary text.
 */
using System.Windows.Controls;
using nCrunch.Client;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Core.Settings.Structures;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.Controls;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingsTargetsSelectedEvent : RoutedEvent
    {
        private readonly SettingsTarget[] selectedSettingsTargets;

        public SettingsTargetsSelectedEvent(params SettingsTarget[] selectedSettingsTargets)
        {
            this.selectedSettingsTargets = selectedSettingsTargets;
        }

        public SettingsTarget[] SelectedSettingsTargets
        {
            get { return selectedSettingsTargets; }
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
