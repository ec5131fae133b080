/*
 * Holds raw string values keyed by setting Id. On request it parses one with the setting's own
 * ParseSettingValueString and casts the result to the setting's value type.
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
			_settingValuesBySettingId = settingValuesBySettingId;
		}

		public TValueType Get<TValueType>(ComponentTaskSetting<TValueType> setting)
		{
			// An Id missing from the map throws.
			if (!_settingValuesBySettingId.ContainsKey(setting.Id))
			{
				throw new Exception("Task setting '" + setting.Id + "' has not been registered");
			}

			var value = _settingValuesBySettingId[setting.Id];
			return (TValueType)(setting.ParseSettingValueString(value));
		}
	}
}
