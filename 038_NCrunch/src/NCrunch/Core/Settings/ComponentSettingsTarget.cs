/*
 * Targets settings at a single component, in separate shared and user variants. Two targets are
 * equal only when both the component name and the shared flag match, and the hash XORs the two so
 * that it stays consistent with that equality. Values for this target are stored under a
 * "ProjectConfiguration" root element, and the source name tells shared project settings from user
 * project settings.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    [Serializable]
    public class ComponentSettingsTarget : SettingsTarget
    {
        public ComponentSettingsTarget(ComponentUniqueName applicableComponent, bool isShared)
        {
            ApplicableComponent = applicableComponent;
            IsShared = isShared;
        }

        public bool IsShared { get; }
        public ComponentUniqueName ApplicableComponent { get; }

        public override int GetHashCode()
        {
            return ApplicableComponent.GetHashCode() ^ IsShared.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Null and every other target type compare unequal here.
            if (!(obj is ComponentSettingsTarget))
                return false;

            var target = (ComponentSettingsTarget) obj;
            return (target.ApplicableComponent == ApplicableComponent) && (target.IsShared == IsShared);
        }

        public override SettingKind Kind => SettingKind.ApplicableToComponent;

        public override string GetSettingsRootElementName()
        {
            return "ProjectConfiguration";
        }

        public override string ToString()
        {
            return "ComponentSettingsTarget:" + IsShared + ":" + ApplicableComponent;
        }

        public override string GetEffectiveSourceName()
        {
            return IsShared ? "shared project setting" : "user project setting";
        }
    }
}
