/*
 * An event raised when the user edits a setting value in the settings tree. It carries the setting
 * id, the targets that were selected at the time of the edit, and the new value as an untyped
 * object. Handlers must cast Value according to the setting's type. The targets array is held as
 * passed, so later changes the caller makes to it are visible here.
 */
using System.Windows;
using System.Windows.Controls;
using nCrunch.Client;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.PersistentUIState;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Core.Settings.Structures;
using nCrunch.VSAddIn.UI.ConfigTree;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingValueChangedInUIEvent : RoutedEvent
    {
        private readonly string settingId;
        private readonly SettingsTarget[] selectedSettingsTargets;
        private readonly object value;

        public SettingValueChangedInUIEvent(string settingId, SettingsTarget[] selectedSettingsTargets, object value)
        {
            this.settingId = settingId;
            this.selectedSettingsTargets = selectedSettingsTargets;
            this.value = value;
        }

        public string SettingId
        {
            get { return settingId; }
        }

        public SettingsTarget[] SelectedSettingsTargets
        {
            get { return selectedSettingsTargets; }
        }

        public object Value
        {
            get { return value; }
        }

        protected override string GetEventSummary()
        {
            // The setting id alone serves as the event summary. The value is left out.
            return SettingId;
        }
    }
}
