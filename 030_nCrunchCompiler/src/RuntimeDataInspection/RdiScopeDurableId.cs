using System;
using System.Runtime.InteropServices;
using nCrunch.Common.Serialization;

#pragma warning disable 660,661

namespace nCrunch.Compiler.RuntimeDataInspection
{
	/// <summary>
	/// Identifies a scope across builds: the hashed id of its method plus its index within the
	/// method, where the outer scope of a method is 1. Packed sequential layout keeps it blittable
	/// for raw-byte storage.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiScopeDurableId
	{
		public static readonly RdiScopeDurableId Empty = new RdiScopeDurableId(0, 0);

		public UInt64 MethodId;
		public UInt16 InternalId;

		public RdiScopeDurableId(UInt64 methodId, UInt16 internalId)
		{
			MethodId = methodId;
			InternalId = internalId;
		}

		public Boolean IsNull => this == Empty;

		public void Serialize(SerializationContext context)
		{
			context.Writer.Write(MethodId);
			context.Writer.Write(InternalId);
		}

		public void Deserialize(DeserializationContext context)
		{
			MethodId = context.Reader.ReadUInt64();
			InternalId = context.Reader.ReadUInt16();
		}

		public override Boolean Equals(Object obj)
		{
			return obj is RdiScopeDurableId && Equals((RdiScopeDurableId) obj);
		}

		public Boolean Equals(RdiScopeDurableId other)
		{
			return MethodId == other.MethodId && InternalId == other.InternalId;
		}

		public override Int32 GetHashCode()
		{
			return MethodId.GetHashCode() ^ (InternalId << 16);
		}

		public static Boolean operator ==(RdiScopeDurableId objectA, RdiScopeDurableId objectB)
		{
			return objectA.Equals(objectB);
		}

		public static Boolean operator !=(RdiScopeDurableId objectA, RdiScopeDurableId objectB)
		{
			return !(objectA == objectB);
		}

		public override String ToString()
		{
			return MethodId.ToString("X") + ":" + InternalId;
		}
	}
}
