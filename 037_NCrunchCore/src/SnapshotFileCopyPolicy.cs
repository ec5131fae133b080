/*
 * Holds one immutable flag saying whether snapshot file copies wait for file locks.
 */
namespace nCrunch.Core
{
    public class SnapshotFileCopyPolicy
    {
        public SnapshotFileCopyPolicy(bool waitForFileLocks)
        {
            WaitForFileLocks = waitForFileLocks;
        }

        public bool WaitForFileLocks { get; private set; }
    }
}
