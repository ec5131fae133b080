/*
 * Component setting used for task values. It passes a null change handler to the base and throws
 * unless its kind has both the Component and Task flags. TaskSettings.Get accepts only this type.
 */
using System;

namespace nCrunch.Common.Settings
{
	[Serializable]
	public class ComponentTaskSetting<TValueType> : ComponentSetting<TValueType>
	{
		public ComponentTaskSetting(string id, string name, string category, SettingKind kind, SettingKind primaryKind,
			TValueType defaultValue, string description) : base(id, name, category, null, kind, primaryKind, defaultValue, description)
		{
			if ((kind & SettingKind.Component) == 0)
			{
				throw new Exception("Project setting must be of SettingKind.Project");
			}

			if ((kind & SettingKind.Task) == 0)
			{
				throw new Exception("Project task setting must be of SettingKind.Task");
			}
		}
	}
}
