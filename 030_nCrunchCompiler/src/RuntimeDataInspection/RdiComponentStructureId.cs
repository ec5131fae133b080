/*
 * Immutable pair of a component mapping id and a structure hash used as a value key. Equals,
 * GetHashCode and the operators compare both fields, and ToString renders them as "mapping/hash",
 * for example "12/98765".
 */
using System;

namespace nCrunch.Compiler.RuntimeDataInspection;

[Serializable]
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
        return ComponentMappingId.GetHashCode()
               ^ Hash.GetHashCode();
    }

    public override bool Equals(object obj)
    {
        // A null argument gives false; an argument of another type fails the cast.
        var otherConsolidatedId = (RdiComponentStructureId) obj;
        if (otherConsolidatedId == null) return false;
        return ComponentMappingId == otherConsolidatedId.ComponentMappingId
               && Hash == otherConsolidatedId.Hash;
    }

    /// <summary>
    /// Null checks use ReferenceEquals so they do not recurse into this operator; two nulls are
    /// equal.
    /// </summary>
    public static bool operator ==(RdiComponentStructureId objectA, RdiComponentStructureId objectB)
    {
        if (ReferenceEquals(objectA, null))
            return ReferenceEquals(objectB, null);
        if (ReferenceEquals(objectB, null))
            return false;
        return objectA.Equals(objectB);
    }

    public static bool operator !=(RdiComponentStructureId objectA, RdiComponentStructureId objectB)
    {
        return !(objectA == objectB);
    }

    public override string ToString()
    {
        return ComponentMappingId + "/" + Hash;
    }
}
