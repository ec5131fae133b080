/*
 * Builds one RdiRootStorage for each configured directory, converting the megabyte settings to
 * bytes, and applies operations across all of those roots. These operations allocate a split
 * snapshot with one part per root, release it, delete snapshots, and dispose the roots.
 */
using System;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection.Storage;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class RdiSplitStorageRoot
    {
        private RdiRootStorage[] _storage;

        /// <summary>
        /// Null settings leave _storage null; GetPrimaryStorageRoot does not check for that.
        /// </summary>
        public RdiSplitStorageRoot(RdiStorageSettings storageSettings, bool watchFiles = true)
        {
            if (storageSettings == null)
                return;

            _storage = new RdiRootStorage[storageSettings.Directories.Count];
            for (int i = 0; i < storageSettings.Directories.Count; i++)
            {
                RdiStorageDirectory directory = storageSettings.Directories[i];
                // 1048576 is 1024 × 1024 bytes per MB, so a 500 MB limit becomes 524,288,000
                // bytes.
                _storage[i] = new RdiRootStorage(directory.StoragePath, directory.DataLimitInMB * 1048576L, directory.ReservedDiskSpaceInMB * 1048576L, directory.DataPruningThresholdPercentage, watchFiles: watchFiles);
            }
        }

        /// <summary>
        /// Only considers roots whose lock this process holds. A snapshot is pruned only when its
        /// path matches exactly and it is not in use.
        /// </summary>
        public void DeleteSnapshot(DirectoryPath storagePath)
        {
            if (_storage == null)
                return;

            foreach (RdiRootStorage rootStorage in Storage)
            {
                if (!rootStorage.LockIsOwnedByThisProcess)
                    continue;

                foreach (StoredRdiSnapshot snapshot in rootStorage.GetSnapshots().ToArray())
                    if (snapshot.StoragePath == storagePath && !snapshot.IsInUse)
                        rootStorage.PruneSnapshot(snapshot);
            }
        }

        public RdiRootStorage[] Storage => _storage;

        /// <summary>
        /// Calls GetStorageForSnapshot on every root with the same Guid, so each root gets or
        /// reuses a directory named after it, and every part is marked in use.
        /// </summary>
        public RdiSplitSnapshot GetRdiSnapshotForClientSnapshot(Guid clientSnapshotPersistentId, NodeUsageIdentifier usageIdentifier)
        {
            if (_storage == null || _storage.Length == 0)
                return null;

            return new RdiSplitSnapshot(_storage.Select(s => s.GetStorageForSnapshot(clientSnapshotPersistentId, usageIdentifier)).ToArray());
        }

        /// <summary>
        /// Each part is released through the root whose directory contains it, which clears that
        /// root's pruning flag.
        /// </summary>
        public void StopUsingSnapshot(RdiSplitSnapshot splitSnapshot)
        {
            if (_storage == null)
                return;

            foreach (RdiRootStorage rootStorage in _storage)
            {
                foreach (StoredRdiSnapshot snapshot in splitSnapshot.Snapshots)
                {
                    if (snapshot.StoragePath.IsContainedInDirectory(rootStorage.RootPath))
                        rootStorage.StopUsingSnapshot(snapshot);
                }
            }
        }

        public DirectoryPath GetPrimaryStorageRoot()
        {
            return _storage.First().RootPath;
        }

        public void Dispose()
        {
            if (_storage == null)
                return;

            foreach (RdiRootStorage rootStorage in _storage)
                rootStorage.Dispose();
        }
    }
}
