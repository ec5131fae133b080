/*
 * Defines a data reference's durable id, which is a 64-bit hashed id plus a reference type, and
 * the data reference itself, which adds a data type and a name. Both feed an FNV64 hash field by
 * field. The reference hashes its id first, then its data type byte, then its name, so this order
 * fixes the resulting value.
 */
using System;
using System.Runtime.InteropServices;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiDataReferenceDurableId
	{
		public readonly UInt64 HashedId;
		public readonly RdiDataReferenceType Type;

		public RdiDataReferenceDurableId(RdiDataReferenceType type, UInt64 hashedId)
		{
			Type = type;
			HashedId = hashedId;
		}

		public override String ToString()
		{
			return String.Concat("[", Type.ToString(), ':', HashedId, "]");
		}

		public override bool Equals(Object obj)
		{
			// Any other boxed type compares unequal instead of failing the cast.
			if (!(obj is RdiDataReferenceDurableId))
				return false;

			var other = (RdiDataReferenceDurableId)obj;
			return Equals(other);
		}

		public bool Equals(RdiDataReferenceDurableId other)
		{
			return other.HashedId == HashedId && other.Type == Type;
		}

		public override int GetHashCode()
		{
			return HashedId.GetHashCode() ^ Type.GetHashCode();
		}

		public static bool operator ==(RdiDataReferenceDurableId objectA, RdiDataReferenceDurableId objectB)
		{
			return objectA.Equals(objectB);
		}

		public static bool operator !=(RdiDataReferenceDurableId objectA, RdiDataReferenceDurableId objectB)
		{
			return !(objectA == objectB);
		}

		public void Hash(ref nCrunch.Common.FNV64 hash)
		{
			hash.AddToHash(HashedId);
			// Only the low byte of the type is hashed, and unchecked keeps a wider enum value from
			// throwing in a checked context.
			hash.AddToHash(unchecked ((Byte)Type));
		}
	}

	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiDataReference
	{
		public readonly RdiDataReferenceDurableId Id;
		public readonly RdiDataReferenceDataType DataType;
		public readonly String Name;

		public RdiDataReference(RdiDataReferenceDurableId id, RdiDataReferenceDataType dataType, String name)
		{
			Id = id;
			DataType = dataType;
			Name = name;
		}

		public String GetSimplifiedName()
		{
			// Strips a property getter prefix, so get_Count becomes Count. Name must not be null,
			// or StartsWith throws.
			if (Name.StartsWith("get_"))
				return Name.Substring("get_".Length);
			return Name;
		}

		public void Hash(ref nCrunch.Common.FNV64 hash)
		{
			Id.Hash(ref hash);
			hash.AddToHash((Byte)DataType);
			hash.AddToHash(Name);
		}
	}
}
