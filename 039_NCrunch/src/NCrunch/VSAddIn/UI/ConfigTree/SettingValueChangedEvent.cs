/*
 * Carries a single setting change through the routed event system: the setting's id, the settings
 * targets selected at the time and the new value. All three are fixed at construction and only
 * readable afterwards, and the event summary is just the setting id.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingValueChangedEvent : RoutedEvent
    {
        private readonly string settingId;
        /// <summary>
        /// The array is kept by reference, so later changes to it by the caller show through
        /// SelectedSettingsTargets.
        /// </summary>
        private readonly SettingsTarget[] selectedSettingsTargets;
        private readonly object value;

        public SettingValueChangedEvent(string settingId, SettingsTarget[] selectedSettingsTargets, object value)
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
            return SettingId;
        }
    }
}
