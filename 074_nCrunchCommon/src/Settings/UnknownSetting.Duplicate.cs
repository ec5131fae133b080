/*
 * String setting built from an id alone: named after it, filed under "Unknown", with empty default
 * and description.
 */
using System;

namespace nCrunch.Common.Settings
{
    public class UnknownSetting : Setting<string>
    {
        public UnknownSetting(string id) : base(id, "Unknown Setting: " + id, "Unknown", null, SettingKind.Unknown, SettingKind.Unknown, "", "")
        {
        }

        public override Type ValueType => typeof(string);
    }
}
