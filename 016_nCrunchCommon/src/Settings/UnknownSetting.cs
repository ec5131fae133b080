/*
 * String setting for an Id with no known definition, with Unknown kind, no change handler and an
 * empty default.
 */
using System;

namespace nCrunch.Common.Settings
{
	public class UnknownSetting : Setting<string>
	{
		public UnknownSetting(string id) : base(id, "Unknown Setting: " + id, "Unknown", null, SettingKind.Unknown, SettingKind.Unknown, "", "")
		{
		}

		public override Type ValueType
		{
			get { return typeof (string); }
		}
	}
}
