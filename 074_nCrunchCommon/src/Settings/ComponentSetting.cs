/*
 * A setting whose kind must include the Component flag, checked when it is constructed. Its
 * runtime value type is the generic argument.
 */
using System;

namespace nCrunch.Common.Settings
{
	[Serializable]
	public partial class ComponentSetting<TValueType> : Setting<TValueType>
	{
		public ComponentSetting(string id, string name, string category, ISettingChangeHandler changeHandler, SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description) : base(id, name, category, changeHandler, kind, primaryKind, defaultValue, description)
		{
			// Only the Component bit is tested, so a kind that combines Component with other flags
			// is accepted.
			if ((kind & SettingKind.Component) == 0)
				throw new Exception("Project setting must be of SettingKind.Project");
		}

		public override Type ValueType
		{
			get
			{
				return typeof(TValueType);
			}
		}
	}
}
