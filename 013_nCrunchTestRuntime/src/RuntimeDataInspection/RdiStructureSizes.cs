/*
 * Supplies record and table entry sizes for the log, including the size of a record once its
 * trailing length marker is added.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    [DebuggerStepThrough]
    public static class RdiStructureSizes
    {
        public static uint RdiScopeTableEntrySize = 39;
        public static uint RdiDataPointTableEntrySize = (uint)Marshal.SizeOf(typeof(RdiDataPointTableEntry));
        public static uint RdiRollingFileSetStateSize = (uint)Marshal.SizeOf(typeof(RdiRollingFileSetState));

        /// <summary>
        /// A one-byte trailer covers data sizes up to 253, giving at most 254; larger records get
        /// four length bytes plus a marker byte, so 300 becomes 305.
        /// </summary>
        public static uint GetFullPackagedRecordSize(uint recordDataSize)
        {
            if (recordDataSize == 0)
                return 0;
            if (recordDataSize < 0xFE)
                return recordDataSize + 1;
            return recordDataSize + 5;
        }
    }
}
