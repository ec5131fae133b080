/*
 * Routed event that carries a setting id, the targets selected at the time and the new value; the
 * synchroniser writes that value to every listed target, and the event summary is the setting id.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class SettingValueChangedInUIEvent : RoutedEvent
    {
        public SettingValueChangedInUIEvent(string settingId, SettingsTarget[] selectedSettingsTargets, object value)
        {
            SettingId = settingId;
            SelectedSettingsTargets = selectedSettingsTargets;
            Value = value;
        }

        public string SettingId { get; }

        public SettingsTarget[] SelectedSettingsTargets { get; }

        public object Value { get; }

        protected override string GetEventSummary()
        {
            return SettingId;
        }
    }
}
