/*
 * Reports the free space available to the current user on the drive named by the given drive
 * string, using DriveInfo.
 */
namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class FreeDiskSpaceProvider : IFreeDiskSpaceProvider
    {
        public long GetFreeDiskSpace(string driveLetter)
        {
            var driveInfo = new System.IO.DriveInfo(driveLetter);
            return driveInfo.AvailableFreeSpace;
        }
    }
}
