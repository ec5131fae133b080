/*
 * A string setting of Unknown kind, built from an Id alone, with no change handler and an empty
 * default and description.
 */
using System;

namespace nCrunch.Common.Settings
{
	public class UnknownSetting : Setting<string>
	{
		// Constructors
		public UnknownSetting(string id) : base(id, "Unknown Setting: " + id, "Unknown", null, SettingKind.Unknown, SettingKind.Unknown, "", "")
		{
		}

		public override Type ValueType
		{
			get
			{
				return typeof(string);
			}			
		}
	}
}
