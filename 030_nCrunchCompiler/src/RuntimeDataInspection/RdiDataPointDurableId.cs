/*
 * Identifies a data point by its scope's durable id and a 16-bit index within that scope, with
 * value equality over both parts.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 660,661

namespace nCrunch.Compiler.RuntimeDataInspection
{
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiDataPointDurableId
	{
		public RdiScopeDurableId ScopeId;
		public UInt16 DataPointIndex;

		public RdiDataPointDurableId(RdiScopeDurableId scopeId, UInt16 dataPointIndex)
		{
			ScopeId = scopeId;
			DataPointIndex = dataPointIndex;
		}

		public override Boolean Equals(Object obj)
		{
			var other = (RdiDataPointDurableId) obj;
			return ScopeId == other.ScopeId && DataPointIndex == other.DataPointIndex;
		}

		public Boolean Equals(RdiDataPointDurableId other)
		{
			return ScopeId == other.ScopeId && DataPointIndex == other.DataPointIndex;
		}

		public override Int32 GetHashCode()
		{
			// Mixes the index into the scope hash by shifting it 16 bits left, so index 3 XORs in
			// 196608. Equal ids always hash alike.
			return ScopeId.GetHashCode() ^ (DataPointIndex << 16);
		}

		public static Boolean operator ==(RdiDataPointDurableId objectA, RdiDataPointDurableId objectB)
		{
			return objectA.Equals(objectB);
		}

		public static Boolean operator !=(RdiDataPointDurableId objectA, RdiDataPointDurableId objectB)
		{
			return !(objectA == objectB);
		}

		public override String ToString()
		{
			// Renders as the scope id, a slash, then the index, matching the first two parts of a
			// control-flow line id's text.
			return ScopeId + "/" + DataPointIndex;
		}
	}
}
