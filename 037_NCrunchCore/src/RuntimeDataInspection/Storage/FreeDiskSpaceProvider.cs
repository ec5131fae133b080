/*
 * Returns the free bytes on a drive that are available to the current user, using
 * DriveInfo.AvailableFreeSpace.
 */
using System.IO;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class FreeDiskSpaceProvider : IFreeDiskSpaceProvider
    {
        public long GetFreeDiskSpace(string driveLetter)
        {
            var driveInfo = new DriveInfo(driveLetter);
            return driveInfo.AvailableFreeSpace;
        }
    }
}
