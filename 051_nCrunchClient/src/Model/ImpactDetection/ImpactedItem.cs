/*
 * Names an impacted method or class by component and id, together with the snapshot version it was
 * impacted in. Equality and hashing use only the component and the id, so the same item in two
 * snapshots compares equal. The == and != operators handle nulls and then defer to Equals.
 */
using nCrunch.Common;

namespace nCrunch.Client.Model.ImpactDetection
{
    public class ImpactedItem
    {
        public ImpactedItem(ComponentUniqueName componentName, ulong id, int snapshotVersion)
        {
            Id = id;
            ComponentUniqueName = componentName;
            SnapshotVersion = snapshotVersion;
        }

        public ComponentUniqueName ComponentUniqueName { get; private set; }

        public ulong Id { get; private set; }

        public int SnapshotVersion { get; private set; }

        public override bool Equals(object obj)
        {
            // Both operands are typed as object here, so this is a reference check and not the
            // overloaded operator.
            if (this == obj)
                return true;

            if (!(obj is ImpactedItem other))
                return false;

            // SnapshotVersion is not compared, so it does not affect equality.
            return other.ComponentUniqueName == ComponentUniqueName && other.Id == Id;
        }

        public override int GetHashCode()
        {
            // XOR of the two hashes, which matches the two fields that Equals compares.
            return ComponentUniqueName.GetHashCode() ^ Id.GetHashCode();
        }

        public static bool operator ==(ImpactedItem objectA, ImpactedItem objectB)
        {
            // Two nulls are equal, and null never equals an instance.
            if (objectA is null)
                return objectB is null;

            if (objectB is null)
                return false;

            return objectA.Equals(objectB);
        }

        public static bool operator !=(ImpactedItem objectA, ImpactedItem objectB)
        {
            return !(objectA == objectB);
        }
    }
}
