/*
 * Manages runtime data inspection snapshot storage: per-test storage paths, the next snapshot
 * path, cleanup given a string array, and the stored snapshots array.
 */
using nCrunch.Common.IO;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public interface IRdiSplitSnapshot
    {
        DirectoryPath GetTestStoragePath(string testStorageId);
        DirectoryPath GetNextSnapshotPath();
        void CleanUpSnapshotStorage(string[] strings);
        StoredRdiSnapshot[] Snapshots { get; }
    }
}
