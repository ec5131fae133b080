/*
 * Describes where a setting value is declared: globally, for a solution snapshot (shared or per
 * user), for one component (shared or per user), or for the current engine mode. Each target gives
 * its setting kind, a root element name and a readable source name. Equality is by value: the base
 * operators handle nulls and then defer to each subclass's Equals.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Settings;

namespace nCrunch.Core.Settings
{
    public abstract class SettingsTarget
    {
        public abstract SettingKind Kind { get; }

        public abstract string GetSettingsRootElementName();

        public abstract string GetEffectiveSourceName();

        /// <summary>
        /// Two nulls are equal and a null never equals an instance, so Equals is only ever called
        /// on a non-null left operand.
        /// </summary>
        public static bool operator ==(SettingsTarget objectA, SettingsTarget objectB)
        {
            if (objectA is null)
                return objectB is null;

            if (objectB is null)
                return false;

            return objectA.Equals(objectB);
        }

        public static bool operator !=(SettingsTarget objectA, SettingsTarget objectB)
        {
            return !(objectA == objectB);
        }

        public override string ToString()
        {
            return GetType().Name;
        }
    }

    [Serializable]
    public class GlobalSettingsTarget : SettingsTarget
    {
        /// <summary>
        /// All instances are equal, so the hash depends only on the type.
        /// </summary>
        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is GlobalSettingsTarget;
        }

        public override SettingKind Kind => SettingKind.General;

        public override string GetSettingsRootElementName()
        {
            return "GlobalConfiguration";
        }

        public override string GetEffectiveSourceName()
        {
            return "global setting";
        }
    }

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
            // Combines the type hash with the shared flag, matching Equals, which compares only
            // that flag.
            return GetType().GetHashCode() ^ IsShared.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return
                obj is SnapshotSettingsTarget &&
                ((SnapshotSettingsTarget) obj).IsShared == IsShared;
        }

        public override SettingKind Kind => SettingKind.Snapshot;

        public override string GetSettingsRootElementName()
        {
            return "SolutionConfiguration";
        }

        public override string GetEffectiveSourceName()
        {
            if (IsShared)
                return "shared solution setting";
            return "user solution setting";
        }

        public override string ToString()
        {
            return GetType().Name + ":" + IsShared;
        }
    }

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
            // Built from the same two values that Equals compares, so equal targets hash alike.
            return ApplicableComponent.GetHashCode() ^ IsShared.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ComponentSettingsTarget))
                return false;

            var target = (ComponentSettingsTarget) obj;
            // Component names are compared with ==, and the shared flag must also match, so a
            // shared target and a user target for the same component are not equal.
            return target.ApplicableComponent == ApplicableComponent && target.IsShared == IsShared;
        }

        public override SettingKind Kind => SettingKind.Component;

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
            if (IsShared)
                return "shared project setting";
            return "user project setting";
        }
    }

    /// <summary>
    /// Does not override Equals, so two instances are equal only when they are the same object.
    /// </summary>
    [Serializable]
    public class EngineModeSettingsTarget : SettingsTarget
    {
        public override SettingKind Kind => SettingKind.EngineMode;

        public override string GetSettingsRootElementName()
        {
            // This target has no settings root element, so callers must not ask for one.
            throw new NotSupportedException();
        }

        public override string GetEffectiveSourceName()
        {
            return "current engine mode";
        }
    }
}
