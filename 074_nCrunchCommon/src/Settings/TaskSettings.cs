/*
 * Holds raw string values keyed by setting Id and returns them typed. Get looks up the setting's
 * Id, throws if the Id is absent, and parses the stored string through the setting's own
 * conversion.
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
		{}
		public TaskSettings(Dictionary<string, string> settingValuesBySettingId)
		{
			_settingValuesBySettingId = settingValuesBySettingId;
		}

		public TValueType Get<TValueType>(ComponentTaskSetting<TValueType> setting)
		{
			if (!_settingValuesBySettingId.ContainsKey(setting.Id))
				throw new Exception("Task setting '" + setting.Id + "' has not been registered");
			var settingValue = _settingValuesBySettingId[setting.Id];
			return (TValueType)setting.ParseSettingValueString(settingValue);
		}
	}
}
