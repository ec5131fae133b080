/*
 * Describes a packed log state header that is followed directly in memory by a variable number of
 * component element count records, and gives raw pointer access to those records.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [DebuggerStepThrough]
    public partial struct RdiLogState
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

        /// <summary>
        /// Total bytes for the header plus its trailing records; for example GetSize(3) is the
        /// header size plus three element count sizes.
        /// </summary>
        public static int GetSize(int elementCounts) { return Marshal.SizeOf(typeof(RdiLogState)) + Marshal.SizeOf(typeof(RdiComponentElementCount)) * elementCounts; }
        public static uint RdiLogStateSize = (uint)Marshal.SizeOf(typeof(RdiLogState));

        /// <summary>
        /// No bounds check is done here, so index must stay below the count the block was sized for
        /// with GetSize.
        /// </summary>
        public static unsafe RdiComponentElementCount GetElementCount(RdiLogState* state, int index)
        {
            return GetElementCountPosition(state)[index];
        }

        public static unsafe void SetElementCount(RdiLogState* state, int index, RdiComponentElementCount elementCount)
        {
            GetElementCountPosition(state)[index] = elementCount;
        }
    }
}
