/*
 * Pure arithmetic that decides when snapshot pruning is due and how much more space snapshots may
 * use. The inputs are a data limit, reserved free space, a threshold percentage, the current free
 * disk space and the bytes in use. Either the limit test or the reserved-space test alone is
 * enough to require pruning.
 */
using System;
using nCrunch.Common.Logging;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public static class RdiSnapshotPruningCalculator
    {
        public static bool CheckIfPruningShouldBePerformed(long storageLimitInBytes, long reservedDiskSpaceInBytes, uint pruningThreshold, long freeDiskSpace, long totalBytesInUse)
        {
            if (storageLimitInBytes > 0)
            {
                // For example, a 1,000,000-byte limit at 90 percent gives 900,000; pruning is due
                // once usage reaches it. A limit of zero or less skips this test.
                var dataPruningThreshold = (long)(storageLimitInBytes * (pruningThreshold / 100d));

                if (totalBytesInUse >= dataPruningThreshold)
                {
                    Logger.LogLine("Pruning RDI snapshots is required because total bytes in use (" + totalBytesInUse + ") >= storage limit threshold (" + dataPruningThreshold + ")");
                    return true;
                }
            }

            if (reservedDiskSpaceInBytes > 0)
            {
                // Free space plus current usage minus the reserve is the space snapshots could
                // occupy. For example, free 500, used 300, reserved 200 at 50 percent gives 300,
                // and 300 >= 300 requires pruning.
                var freeSpacePruningThreshold = (long)((freeDiskSpace + totalBytesInUse - reservedDiskSpaceInBytes) * (pruningThreshold / 100d));
                if (totalBytesInUse >= freeSpacePruningThreshold)
                {
                    Logger.LogLine("Pruning RDI snapshots is required because total bytes in use (" + totalBytesInUse + ") >= free space threshold (" + freeSpacePruningThreshold + ")");
                    return true;
                }
            }

            return false;
        }

        public static long CalculateUsableSpace(long storageLimitInBytes, long reservedDiskSpaceInBytes, long freeDiskSpace, long totalBytesInUse)
        {
            // Takes the tighter of the two bounds. The result can be negative when either bound is
            // already exceeded.
            var maximumSpaceUsingReservedSpace = freeDiskSpace - reservedDiskSpaceInBytes;
            var maximumSpaceUsingStorageLimit = storageLimitInBytes - totalBytesInUse;

            return Math.Min(maximumSpaceUsingReservedSpace, maximumSpaceUsingStorageLimit);
        }
    }
}
