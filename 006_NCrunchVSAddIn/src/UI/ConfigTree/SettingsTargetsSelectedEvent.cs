/*
 * Routed event that announces which settings targets are selected; the params constructor takes
 * one or many targets, and the event gives no summary text.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingsTargetsSelectedEvent : RoutedEvent
    {
        public SettingsTargetsSelectedEvent(params SettingsTarget[] selectedSettingsTargets)
        {
            SelectedSettingsTargets = selectedSettingsTargets;
        }

        public SettingsTarget[] SelectedSettingsTargets { get; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
