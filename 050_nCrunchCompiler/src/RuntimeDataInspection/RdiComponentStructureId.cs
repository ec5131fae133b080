/*
 * Identifies a component's inspection structure by its component mapping id together with the
 * 64-bit hash that RdiComponentStructure.Id computes from its indexes. Equality and hashing use
 * both values. The == operator treats two nulls as equal and a single null as unequal before it
 * compares values.
 */
namespace nCrunch.Compiler.RuntimeDataInspection
{
    [System.Serializable]
    public class RdiComponentStructureId
    {
        public RdiComponentStructureId(int componentMappingId, ulong hash)
        {
            ComponentMappingId = componentMappingId;
            Hash = hash;
        }

        public int ComponentMappingId { get; }

        public ulong Hash { get; }

        public override int GetHashCode()
        {
            return ComponentMappingId.GetHashCode() ^ Hash.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var other = (RdiComponentStructureId) obj;

            if (other == null)
                return false;

            return ComponentMappingId == other.ComponentMappingId && Hash == other.Hash;
        }

        public static bool operator ==(RdiComponentStructureId objectA, RdiComponentStructureId objectB)
        {
            if (objectA is null)
                return objectB is null;
            
            if (objectB is null)
                return false;

            return objectA.Equals(objectB);
        }

        public static bool operator !=(RdiComponentStructureId objectA, RdiComponentStructureId objectB)
        {
            return !(objectA == objectB);
        }

        public override string ToString()
        {
            // Formats the mapping id and the hash separated by a slash, for example 3/12345.
            return ComponentMappingId + "/" + Hash;
        }
    }
}
