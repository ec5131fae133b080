/*
 * Groups one StoredRdiSnapshot per storage root for a single client snapshot and fans cleanup
 * calls out to every part. It also chooses where the next piece of test data goes: round robin
 * over the parts, skipping roots past their pruning threshold, and falling back to the root with
 * the most available space.
 */
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class RdiSplitSnapshot : IRdiSplitSnapshot
    {
        private StoredRdiSnapshot[] _snapshots;

        /// <summary>
        /// Round-robin cursor into _snapshots. It persists between calls, so successive requests
        /// spread over the roots.
        /// </summary>
        private int _nextPathIndex;

        public RdiSplitSnapshot(StoredRdiSnapshot[] snapshots)
        {
            _snapshots = snapshots;
        }

        public StoredRdiSnapshot[] Snapshots => _snapshots;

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
        /// The first snapshot, in array order, that holds the directory wins; null when none does.
        /// </summary>
        public DirectoryPath GetTestStoragePath(string testStorageId)
        {
            foreach (StoredRdiSnapshot snapshot in _snapshots)
            {
                DirectoryPath storagePath = snapshot.StoragePath.GetDirectory(testStorageId);
                if (storagePath.Exists())
                    return storagePath;
            }
            return null;
        }
        
        /// <summary>
        /// Walks once around the array starting at the cursor, wrapping to 0 at the end. With 3
        /// snapshots and the cursor at 2, it tries 2, then 0, then 1, and stops when the cursor
        /// returns to 2. After a hit, the cursor is left on the following snapshot for the next
        /// call.
        /// </summary>
        private DirectoryPath getNextSnapshotThatHasNotExceededPruningThreshold()
        {
            int startIndex = _nextPathIndex;
            do
            {
                StoredRdiSnapshot snapshot = _snapshots[_nextPathIndex];
                _nextPathIndex++;
                if (_nextPathIndex >= _snapshots.Length)
                    _nextPathIndex = 0;
                
                if (!snapshot.RootStorage.HasExceededPruningThreshold())
                    return snapshot.StoragePath;
            } while (_nextPathIndex != startIndex);

            return null;
        }

        /// <summary>
        /// Used when every root is over its threshold. It picks the part whose root reports the
        /// greatest GetAvailableSpace, and returns null only for an empty array.
        /// </summary>
        private DirectoryPath getSnapshotWithMostAvailableSpace()
        {
            var storageLocationWithMostSpace = _snapshots.OrderByDescending(s => s.RootStorage.GetAvailableSpace()).FirstOrDefault();
            return storageLocationWithMostSpace?.StoragePath;
        }

        public DirectoryPath GetNextSnapshotPath()
        {
            return getNextSnapshotThatHasNotExceededPruningThreshold() ?? getSnapshotWithMostAvailableSpace();
        }
    }
}
