/*
 * Holds the sizes of fixed on-disk structures and the packed RdiLogState. In shared memory,
 * RdiLogState's fixed fields are followed by one RdiComponentElementCount per component, as sized
 * by GetSize.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;
// ReSharper disable InconsistentNaming

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
	[DebuggerStepThrough]
	public static class RdiStructureSizes
	{
		public static uint RdiScopeTableEntrySize = 39;
		public static uint RdiDataPointTableEntrySize = (uint)Marshal.SizeOf(typeof(RdiDataPointTableEntry));
		public static uint RdiRollingFileSetStateSize = (uint)Marshal.SizeOf(typeof(RdiRollingFileSetState));

		/// <summary>
		/// A packaged record carries a trailing length of 1 extra byte below 254 data bytes and 5
		/// extra bytes otherwise. For example, 10 becomes 11 and 300 becomes 305, while zero stays
		/// zero.
		/// </summary>
		public static uint GetFullPackagedRecordSize(uint recordDataSize)
		{
			if (recordDataSize == 0)
			{
				return 0;
			}

			return recordDataSize < 254 ? recordDataSize + 1 : recordDataSize + 5;
		}
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	[DebuggerStepThrough]
	public unsafe partial struct RdiLogState
	{
		public RdiRollingFileSetState DataLog;
		public RdiRollingFileSetState IndexChain;
		public int InterprocessThreadCount;
		public int HighestComponentMappingId;
		public int ElementCounts;
		public int HighestCoverageMarkerIndex;
		public int TypeHandlingIndexSizeInMemory;
		public bool RestrictToString;
		public uint CacheSize;

		public static uint RdiLogStateSize = (uint)Marshal.SizeOf(typeof(RdiLogState));

		public static int GetSize(int elementCounts)
		{
			return Marshal.SizeOf(typeof(RdiLogState)) + (Marshal.SizeOf(typeof(RdiComponentElementCount)) * elementCounts);
		}

		/// <summary>
		/// There is no bounds check, so index must be below the element count that GetSize sized
		/// the block for.
		/// </summary>
		public static unsafe RdiComponentElementCount GetElementCount(RdiLogState* state, int index)
		{
			var countPosition = GetElementCountPosition(state);
			return countPosition[index];
		}

		public static unsafe void SetElementCount(RdiLogState* state, int index, RdiComponentElementCount elementCount)
		{
			var countPosition = GetElementCountPosition(state);
			countPosition[index] = elementCount;
		}
	}
}
