/*
 * Abstract base for the place a setting applies to. The == operator handles nulls by reference and
 * then defers to the virtual Equals, so subclasses define equality by overriding Equals alone, and
 * != is its negation. ToString defaults to the runtime type name.
 */
using System;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public abstract class SettingsTarget
    {
        public static bool operator ==(SettingsTarget objectA, SettingsTarget objectB)
        {
            // The object casts make these comparisons by reference; without them this operator
            // would call itself.
            if ((object)objectA == null)
                return (object)objectB == null;
            if ((object)objectB == null) return false;
            return objectA.Equals(objectB);
        }

        public static bool operator !=(SettingsTarget objectA, SettingsTarget objectB)
        {
            return !(objectA == objectB);
        }

        public abstract SettingKind Kind { get; }
        public abstract string GetSettingsRootElementName();
        public abstract string GetEffectiveSourceName();

        public override string ToString()
        {
            return GetType().Name;
        }
    }
}
