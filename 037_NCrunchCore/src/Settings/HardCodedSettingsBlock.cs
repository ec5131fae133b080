/*
 * Serves setting values from a dictionary supplied at construction, keyed by setting id; both
 * lookups ignore the component and engine-mode arguments.
 */
using System.Collections.Generic;
using nCrunch.Common.Containers;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
	public class HardCodedSettingsBlock : SettingsBlock
	{
		private readonly Dictionary<string, object> _settingValuesByIds;

		public HardCodedSettingsBlock(Dictionary<string, object> settingValuesByIds)
		{
			// The caller's dictionary is kept by reference, so later changes to it are seen by
			// lookups.
			_settingValuesByIds = settingValuesByIds;
		}

		public override object GetSettingValue(ISetting setting, Common.ComponentUniqueName applicableComponent)
		{
			return _settingValuesByIds.TryGet(setting.Id);
		}

		public override object GetSettingValue(ISetting setting, bool considerEngineModes = true)
		{
			return _settingValuesByIds.TryGet(setting.Id);
		}
	}
}
