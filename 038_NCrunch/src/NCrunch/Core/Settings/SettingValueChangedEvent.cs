/*
 * A shared event announcing that the setting with the given id changed. The id serves as both the
 * event key and its summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Settings
{
    public class SettingValueChangedEvent : SharedEvent
    {
        public SettingValueChangedEvent(string settingId)
        {
            SettingId = settingId;
        }

        public override object Key => SettingId;

        protected override string GetEventSummary()
        {
            return SettingId;
        }

        public string SettingId { get; }
    }
}
