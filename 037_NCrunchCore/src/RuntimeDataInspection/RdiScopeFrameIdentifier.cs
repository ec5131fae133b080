/*
 * Value identifying one execution of a scope by component mapping id, scope transient id and frame
 * index within that scope. Equality, ==, != and hashing all use the three fields. IsNull looks
 * only at ScopeTransientId, so Empty and any identifier whose scope id is zero count as null.
 */
using System;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
	[Serializable]
	public struct RdiScopeFrameIdentifier
	{
		public static readonly RdiScopeFrameIdentifier Empty = new RdiScopeFrameIdentifier();

		public readonly int ComponentMappingId;
		public readonly uint ScopeTransientId;
		public readonly uint ScopeFrameIndex;

		/// <summary>
		/// Takes the three identifying values from a scope log record.
		/// </summary>
		public RdiScopeFrameIdentifier(RdiScopeLogDataRecord record) : this(record.ComponentMappingId, record.ScopeTransientId, record.ScopeFrameIndex)
		{
		}

		public RdiScopeFrameIdentifier(int componentMappingId, uint scopeTransientId, uint scopeFrameIndex)
		{
			ComponentMappingId = componentMappingId;
			ScopeTransientId = scopeTransientId;
			ScopeFrameIndex = scopeFrameIndex;
		}

		public override bool Equals(object obj)
		{
			// Returns false if obj is null or not this type.
			if (!(obj is RdiScopeFrameIdentifier))
				return false;
			var x = (RdiScopeFrameIdentifier) obj;
			return Equals(x);
		}

		public bool Equals(RdiScopeFrameIdentifier obj)
		{
			return ComponentMappingId == obj.ComponentMappingId && ScopeTransientId == obj.ScopeTransientId && ScopeFrameIndex == obj.ScopeFrameIndex;
		}

		public static bool operator ==(RdiScopeFrameIdentifier obj1, RdiScopeFrameIdentifier obj2)
		{
			return obj1.Equals(obj2);
		}

		public static bool operator !=(RdiScopeFrameIdentifier obj1, RdiScopeFrameIdentifier obj2)
		{
			return !obj1.Equals(obj2);
		}

		public override int GetHashCode()
		{
			// XOR of the three field hashes, consistent with Equals over the same fields.
			return ComponentMappingId.GetHashCode() ^ ScopeTransientId.GetHashCode() ^ ScopeFrameIndex.GetHashCode();
		}

		public bool IsNull()
		{
			return ScopeTransientId == 0;
		}

		public override string ToString()
		{
			// Comma-separated fields, e.g. component 3, scope 12, frame 0 gives "3,12,0".
			return ComponentMappingId + "," + ScopeTransientId + "," + ScopeFrameIndex;
		}
	}
}
