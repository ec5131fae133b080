/*
 * The counterpart to component settings: construction throws if the kind includes the Component
 * flag. The value type is the generic argument, which the base class uses to choose its string
 * conversion.
 */
using System;

namespace nCrunch.Common.Settings
{
	[Serializable]
	public partial class NonComponentSetting<TValueType> : Setting<TValueType>
	{
		public NonComponentSetting(string id, string name, string category, ISettingChangeHandler changeHandler, SettingKind kind, SettingKind primaryKind, TValueType defaultValue, string description) : base(id, name, category, changeHandler, kind, primaryKind, defaultValue, description)
		{
			if ((kind & SettingKind.Component) != 0)
				throw new Exception("Project setting must not be of SettingKind.Project");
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
