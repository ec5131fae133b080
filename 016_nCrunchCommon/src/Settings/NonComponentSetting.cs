/*
 * Mirror of ComponentSetting: construction throws if the kind has the Component flag set. The
 * generic argument is reported as the value type used for parsing and formatting.
 */
using System;

namespace nCrunch.Common.Settings
{
	[Serializable]
	public class NonComponentSetting<TValueType> : Setting<TValueType>
	{
		public NonComponentSetting(string id, string name, string category, ISettingChangeHandler changeHandler, SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description)
			: base(id, name, category, changeHandler, kind, primaryKind, defaultValue, description)
		{
			if ((kind & SettingKind.Component) != 0)
			{
				throw new Exception("Project setting must not be of SettingKind.Project");
			}
		}

		public override Type ValueType
		{
			get { return typeof (TValueType); }
		}
	}
}
