/*
 * Targets settings that apply globally, stored under a "GlobalConfiguration" root. Equals checks
 * only the type and the hash comes from the type alone, so any two global targets are
 * interchangeable as keys.
 */
using System;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    [Serializable]
    public class GlobalSettingsTarget : SettingsTarget
    {
        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is GlobalSettingsTarget;
        }

        public override SettingKind Kind => SettingKind.ApplicableGlobally;

        public override string GetSettingsRootElementName()
        {
            return "GlobalConfiguration";
        }

        public override string GetEffectiveSourceName()
        {
            return "global setting";
        }
    }
}
