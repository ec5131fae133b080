/*
 * Pairs a setting with the component it applies to, as a read-only value whose equality and hash
 * go by the setting's name and the component, not by the setting instance.
 */
#region Using Directives

using System;
using nCrunch.Common;
using nCrunch.Common.Settings;

#endregion

namespace nCrunch.Core.Settings
{
    [Serializable]
    public struct SettingContext
    {
        private readonly ISetting m_setting;
        private readonly ComponentUniqueName m_applicableComponent;

        public SettingContext(ISetting setting, ComponentUniqueName applicableComponent)
        {
            m_setting = setting;
            m_applicableComponent = applicableComponent;
        }

        public ISetting Setting
        {
            get { return m_setting; }
        }

        public ComponentUniqueName ApplicableComponent
        {
            get { return m_applicableComponent; }
        }

        public override int GetHashCode()
        {
            // Equal contexts share a name and component, so this XOR of their hashes keeps hash
            // and equality consistent.
            return Setting.Name.GetHashCode() ^ ApplicableComponent.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Null and other types are unequal; the unboxing cast below relies on this check.
            if (!(obj is SettingContext))
                return false;

            var other = (SettingContext) obj;
            return other.Setting.Name == Setting.Name && other.ApplicableComponent == ApplicableComponent;
        }
    }
}
