/*
 * Holds one data point as an immutable, byte-packed value: its durable and transient ids, its data
 * reference, its owning scope's transient id, its source column span, its row count and its IL
 * offset.
 */
using System;
using System.Runtime.InteropServices;

namespace nCrunch.Compiler.RuntimeDataInspection
{
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RdiDataPoint
	{
		/// <summary>
		/// The durable id carries the scope id and the index within that scope, while TransientId
		/// and ScopeTransientId are separate plain numbers.
		/// </summary>
		public readonly RdiDataPointDurableId DurableId;
		public readonly RdiDataReferenceDurableId Reference;
		public readonly UInt32 TransientId;
		public readonly UInt32 ScopeTransientId;
		public readonly UInt16 SourceColumnStartIndex;
		public readonly UInt16 SourceColumnEndIndex;
		public readonly UInt16 SourceRowCount;
		public readonly UInt16 ILOffset;

		public RdiDataPoint(UInt32 transientId, RdiDataPointDurableId durableId, RdiDataReferenceDurableId reference, UInt32 scopeTransientId, UInt16 sourceColumnStartIndex, UInt16 sourceColumnEndIndex, UInt16 sourceRowCount, UInt16 ilOffset)
		{
			DurableId = durableId;
			TransientId = transientId;
			ScopeTransientId = scopeTransientId;
			Reference = reference;
			SourceColumnStartIndex = sourceColumnStartIndex;
			SourceColumnEndIndex = sourceColumnEndIndex;
			SourceRowCount = sourceRowCount;
			ILOffset = ilOffset;
		}
	}
}
