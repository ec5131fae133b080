/*
 * Holds stored setting strings by setting id and parses one on request with that setting's own
 * rules, so each Get parses afresh and returns the setting's type.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Common.Settings
{
    [Serializable]
    public class TaskSettings
    {
        private Dictionary<string, string> _settingValuesBySettingId;

        private TaskSettings()
        {
        }

        public TaskSettings(Dictionary<string, string> settingValuesBySettingId)
        {
            // The caller's dictionary is kept by reference, so later changes to it are seen by
            // Get.
            _settingValuesBySettingId = settingValuesBySettingId;
        }

        public TValueType Get<TValueType>(ComponentTaskSetting<TValueType> setting)
        {
            // An id absent from the dictionary throws instead of falling back to the default
            // value.
            if (!_settingValuesBySettingId.ContainsKey(setting.Id))
                throw new Exception("Task setting '" + setting.Id + "' has not been registered");

            var settingValueString = _settingValuesBySettingId[setting.Id];
            return (TValueType)setting.ParseSettingValueString(settingValueString);
        }
    }
}
