/*
 * Pairs a setting with the target it applies to, as a value usable as a dictionary key. Equality
 * compares setting ids rather than setting instances and compares targets by their Equals. The
 * hash XORs the id hash with the target hash to match that equality.
 */
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public struct TargetedSetting
    {
        public TargetedSetting(ISetting setting, SettingsTarget target)
        {
            Target = target;
            Setting = setting;
        }

        public SettingsTarget Target { get; }
        public ISetting Setting { get; }

        public override int GetHashCode()
        {
            return Setting.Id.GetHashCode() ^ Target.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is TargetedSetting))
                return false;

            var targetedSetting = (TargetedSetting) obj;
            return targetedSetting.Setting.Id == Setting.Id && (targetedSetting.Target.Equals(Target));
        }

        public override string ToString()
        {
            return "TargetedSetting[" + Setting.Id + "]:" + Target;
        }
    }
}
