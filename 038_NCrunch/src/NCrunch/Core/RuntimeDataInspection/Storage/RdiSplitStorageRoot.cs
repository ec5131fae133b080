/*
 * Creates one RdiRootStorage for each configured storage directory and treats them as a set. A
 * client snapshot gets a part in every root, and the parts are combined into an RdiSplitSnapshot.
 * Releases, deletions and disposal are applied to each root in turn.
 */
using System;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Core.Grid;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class RdiSplitStorageRoot
    {
        public RdiSplitStorageRoot(RdiStorageSettings storageSettings, bool watchFiles = true)
        {
            // With null settings the storage array stays null, and the members that loop over it
            // do nothing.
            if (storageSettings == null)
                return;

            _storage = new RdiRootStorage[storageSettings.Directories.Count];
            for (var index = 0; index < storageSettings.Directories.Count; index++)
            {
                var directory = storageSettings.Directories[index];
                // The MB settings are multiplied by 1048576L, so the byte values are computed as
                // long. For example, 2,048 MB becomes 2,147,483,648 bytes.
                _storage[index] = new RdiRootStorage(directory.StoragePath, directory.DataLimitInMB*1048576L, directory.ReservedDiskSpaceInMB*1048576L, directory.DataPruningThresholdPercentage, watchFiles: watchFiles);
            }
        }

        /// <summary>
        /// Removes only snapshots whose path matches exactly and which are not in use, and only in
        /// roots whose lock this process owns.
        /// </summary>
        public void DeleteSnapshot(DirectoryPath storagePath)
        {
            if (_storage == null)
                return;

            foreach (var root in Storage)
            {
                if (!root.LockIsOwnedByThisProcess)
                    continue;

                foreach (var snapshot in root.GetSnapshots().ToArray())
                {
                    if (snapshot.StoragePath == storagePath && !snapshot.IsInUse)
                        root.PruneSnapshot(snapshot);
                }
            }
        }

        public RdiRootStorage[] Storage
        {
            get { return _storage; }
        }

        /// <summary>
        /// Each root reuses or allocates its part, so the result holds one snapshot per root in the
        /// same order as Storage.
        /// </summary>
        public RdiSplitSnapshot GetRdiSnapshotForClientSnapshot(Guid clientSnapshotPersistentId, NodeUsageIdentifier usageIdentifier)
        {
            if (_storage == null || _storage.Length == 0)
                return null;

            return new RdiSplitSnapshot(_storage.Select(s => s.GetStorageForSnapshot(clientSnapshotPersistentId, usageIdentifier)).ToArray());
        }

        /// <summary>
        /// Each snapshot is released only by the root whose directory contains its path.
        /// </summary>
        public void StopUsingSnapshot(RdiSplitSnapshot splitSnapshot)
        {
            if (_storage == null)
                return;

            foreach (var root in _storage)
            {
                foreach (var snapshot in splitSnapshot.Snapshots)
                {
                    if (snapshot.StoragePath.IsContainedInDirectory(root.RootPath))
                        root.StopUsingSnapshot(snapshot);
                }
            }
        }

        /// <summary>
        /// Uses the first configured root; First() throws when there are no roots.
        /// </summary>
        public DirectoryPath GetPrimaryStorageRoot()
        {
            return _storage.First().RootPath;
        }

        public void Dispose()
        {
            if (_storage == null)
                return;

            foreach (var rootStorage in _storage)
                rootStorage.Dispose();
        }

        private readonly RdiRootStorage[] _storage;
    }
}
