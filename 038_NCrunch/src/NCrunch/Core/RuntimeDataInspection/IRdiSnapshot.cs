/*
 * Contract for a runtime data inspection snapshot store that hands out test and snapshot
 * directories, lists stored snapshots and cleans up storage.
 */
using nCrunch.Common.IO;
using nCrunch.Core.RuntimeDataInspection.Storage;

namespace nCrunch.Core.RuntimeDataInspection
{
    public interface IRdiSnapshot
    {
        DirectoryPath GetTestStoragePath(string testStorageId);
        DirectoryPath GetNextSnapshotPath();
        void CleanUpSnapshotStorage(string[] strings);
        StoredRdiSnapshot[] Snapshots { get; }
    }
}
