/*
 * Groups the per-root storage parts of one client snapshot so they act as one unit. Cleanup calls
 * go to every part, and test storage lookups search the parts in array order. GetNextSnapshotPath
 * hands out part paths round-robin, skipping parts whose root is over its pruning threshold. When
 * every part is over, it falls back to the part with the most space.
 */
using System.Linq;
using nCrunch.Common.IO;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class RdiSplitSnapshot : IRdiSplitSnapshot
    {
        public RdiSplitSnapshot(StoredRdiSnapshot[] snapshots)
        {
            _snapshots = snapshots;
        }

        public StoredRdiSnapshot[] Snapshots
        {
            get { return _snapshots; }
        }

        public void CleanUpSnapshotStorage(string[] testStorageIdsToKeep)
        {
            foreach (var snapshot in _snapshots)
                snapshot.CleanUpSnapshotStorage(testStorageIdsToKeep);
        }

        public void CleanUpTestStorage(string testStorageId)
        {
            foreach (var snapshot in _snapshots)
                snapshot.CleanUpTestStorage(testStorageId);
        }

        /// <summary>
        /// Returns the first part that already has this test's directory, or null when none does.
        /// </summary>
        public DirectoryPath GetTestStoragePath(string testStorageId)
        {
            foreach (var snapshot in _snapshots)
            {
                var storagePath = snapshot.StoragePath.GetDirectory(testStorageId);
                if (storagePath.Exists())
                    return storagePath;
            }

            return null;
        }

        /// <summary>
        /// The cursor persists between calls. With three parts and the cursor at 1, the order
        /// checked is 1, 2, 0, and the first part under threshold is returned. If all three are
        /// over, the result is null and the cursor ends where it started.
        /// </summary>
        private DirectoryPath getNextSnapshotThatHasNotExceededPruningThreshold()
        {
            var indexOfFirstTestPathCheckedForWriteAccess = _nextPathIndex;

            do
            {
                var snapshot = _snapshots[_nextPathIndex];
                _nextPathIndex++;
                if (_nextPathIndex >= _snapshots.Length)
                    _nextPathIndex = 0;

                if (!snapshot.RootStorage.HasExceededPruningThreshold())
                    return snapshot.StoragePath;
            } while (_nextPathIndex != indexOfFirstTestPathCheckedForWriteAccess);

            return null;
        }

        /// <summary>
        /// Ranks parts by the usable space of their root, which may be negative. Returns null only
        /// when there are no parts.
        /// </summary>
        private DirectoryPath getSnapshotWithMostAvailableSpace()
        {
            return _snapshots.OrderByDescending(s => s.RootStorage.GetAvailableSpace()).FirstOrDefault()?.StoragePath;
        }

        public DirectoryPath GetNextSnapshotPath()
        {
            return
                getNextSnapshotThatHasNotExceededPruningThreshold() ??
                getSnapshotWithMostAvailableSpace();
        }

        private StoredRdiSnapshot[] _snapshots;
        private int _nextPathIndex;
    }
}
