/*
 * Pairs a setting with the target it is declared for, with value equality on the setting id and
 * the target. Ids are compared with ordinal string equality and targets through their own Equals.
 * The hash combines the same two parts, so equal pairs hash alike.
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

            var target = (TargetedSetting) obj;
            return target.Setting.Id == Setting.Id && target.Target.Equals(Target);
        }

        public override string ToString()
        {
            return "TargetedSetting[" + Setting.Id + "]:" + Target;
        }
    }
}
