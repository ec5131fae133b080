/*
 * Returns the free disk space as a long for a drive given as a drive letter string.
 */
namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public interface IFreeDiskSpaceProvider
    {
        long GetFreeDiskSpace(string driveLetter);
    }
}
