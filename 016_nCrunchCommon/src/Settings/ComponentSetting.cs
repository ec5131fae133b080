/*
 * Typed setting that accepts only kinds with the Component flag set and throws otherwise when
 * constructed. It reports its generic argument as the value type that parsing and formatting rely
 * on.
 */
using System;

namespace nCrunch.Common.Settings
{
	[Serializable]
	public class ComponentSetting<TValueType> : Setting<TValueType>
	{
		public ComponentSetting(string id, string name, string category, ISettingChangeHandler changeHandler, 
								SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description)
			: base(id, name, category, changeHandler, kind, primaryKind, defaultValue, description)
		{
			if ((kind & SettingKind.Component) == 0)
			{
				throw new Exception("Project setting must be of SettingKind.Project");
			}
		}

		public override Type ValueType
		{
			get { return typeof (TValueType); }
		}
	}
}
