/*
 * Targets settings for a solution snapshot, in shared and user variants stored under a
 * "SolutionConfiguration" root. Equality and the hash depend only on the type and IsShared, so all
 * shared instances are interchangeable as keys, and so are all user instances.
 */
using System;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    [Serializable]
    public class SnapshotSettingsTarget : SettingsTarget
    {
        public SnapshotSettingsTarget(bool isShared)
        {
            IsShared = isShared;
        }

        public bool IsShared { get; }

        public override int GetHashCode()
        {
            return GetType().GetHashCode() ^ IsShared.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is SnapshotSettingsTarget && (((SnapshotSettingsTarget)obj).IsShared == IsShared);
        }

        public override SettingKind Kind => SettingKind.ApplicableToSnapshot;

        public override string GetSettingsRootElementName()
        {
            return "SolutionConfiguration";
        }

        public override string GetEffectiveSourceName()
        {
            return IsShared ? "shared solution setting" : "user solution setting";
        }

        public override string ToString()
        {
            return GetType().Name + ":" + IsShared;
        }
    }
}
