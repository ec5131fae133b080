/*
 * Records one class method, by component name and method id, and the snapshot version in which it
 * changed. Values are set only by the constructor. Equality and hashing use the component name and
 * the method id only, so two records that differ only in SnapshotVersion are equal. The ==
 * operator handles nulls, then defers to Equals.
 */
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    public class ImpactedClassMethod
    {
        private ComponentUniqueName m_ComponentUniqueName;
        private ulong m_ClassMethodId;
        private int m_SnapshotVersion;

        public ImpactedClassMethod(ComponentUniqueName componentName, ulong classMethodId, int snapshotVersion)
        {
            ClassMethodId = classMethodId;
            ComponentUniqueName = componentName;
            SnapshotVersion = snapshotVersion;
        }

        public ComponentUniqueName ComponentUniqueName
        {
            get { return m_ComponentUniqueName; }
            private set { m_ComponentUniqueName = value; }
        }

        public ulong ClassMethodId
        {
            get { return m_ClassMethodId; }
            private set { m_ClassMethodId = value; }
        }

        public int SnapshotVersion
        {
            get { return m_SnapshotVersion; }
            private set { m_SnapshotVersion = value; }
        }

        /// <summary>
        /// SnapshotVersion is ignored: (A, 42, version 5) equals (A, 42, version 9).
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (!(obj is ImpactedClassMethod impactedClassMethod))
                return false;
            return impactedClassMethod.ComponentUniqueName == ComponentUniqueName
                && impactedClassMethod.ClassMethodId == ClassMethodId;
        }

        /// <summary>
        /// XORs the hashes of the same two fields Equals compares, so equal records hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (ComponentUniqueName.GetHashCode())
                ^ (ClassMethodId.GetHashCode());
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal; only when both are non-null does Equals
        /// run, which also skips the reference check for that case.
        /// </summary>
        public static bool operator ==(ImpactedClassMethod objectA, ImpactedClassMethod objectB)
        {
            if (objectA is null && objectB is null)
                return true;

            if (objectA is null || objectB is null)
                return false;

            return objectA.Equals(objectB);
        }

        public static bool operator !=(ImpactedClassMethod objectA, ImpactedClassMethod objectB)
        {
            return !(objectA == objectB);
        }
    }
}
