/*
 * Targets settings that apply to the current engine mode. This target has no settings root
 * element, so asking for one throws NotSupportedException.
 */
using System;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    [Serializable]
    public class EngineModeSettingsTarget : SettingsTarget
    {
        public override SettingKind Kind => SettingKind.ApplicableToEngine;

        public override string GetSettingsRootElementName()
        {
            throw new NotSupportedException();
        }

        public override string GetEffectiveSourceName()
        {
            return "current engine mode";
        }
    }
}
