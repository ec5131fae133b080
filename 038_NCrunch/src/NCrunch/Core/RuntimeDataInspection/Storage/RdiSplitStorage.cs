/*
 * Spreads runtime data inspection storage over several root directories, one RdiRootStorage per
 * configured directory. A client snapshot maps to an RdiSplitSnapshot holding one snapshot from
 * each root. StopUsingSnapshot hands each of those snapshots back to any root whose directory
 * contains it. With null settings the array stays null, so snapshot lookup returns null and
 * Dispose does nothing.
 */
using nCrunch.Common.IO;
using nCrunch.Core.Grid;
using System;
using System.Linq;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class RdiSplitStorage
    {
        private RdiRootStorage[] _storage;

        public RdiSplitStorage(RdiStorageSettings storageSettings)
        {
            if (storageSettings == null)
                return;

            _storage = new RdiRootStorage[storageSettings.Directories.Count];

            for (var i = 0; i < storageSettings.Directories.Count; i++)
            {
                var RdiStorageDirectory = storageSettings.Directories[i];
                // Limits are configured in megabytes and converted to bytes with long arithmetic,
                // so 500 MB becomes 524,288,000 bytes.
                _storage[i] = new RdiRootStorage(RdiStorageDirectory.StoragePath, RdiStorageDirectory.DataLimitInMB * 1024L * 1024L, RdiStorageDirectory.ReservedDiskSpaceInMB * 1024L * 1024L, RdiStorageDirectory.DataPruningThresholdPercentage, true);
            }
        }

        public RdiRootStorage[] Storage
        {
            get => _storage;
        }

        public RdiSplitSnapshot GetRdiSnapshotForClientSnapshot(Guid clientSnapshotPersistentId, NodeUsageIdentifier usageIdentifier)
        {
            if (_storage == null || _storage.Length == 0)
                return null;
            else
                return new RdiSplitSnapshot(_storage.Select(storage => storage.GetStorageForSnapshot(clientSnapshotPersistentId, usageIdentifier)).ToArray());
        }

        public void StopUsingSnapshot(RdiSplitSnapshot splitSnapshot)
        {
            // Requires configured storage. Each snapshot is released by every root whose root path
            // contains its storage path.
            foreach (var rootStorage in _storage)
            {
                foreach (var rdiSnapshot in splitSnapshot.Snapshots)
                {
                    if (rdiSnapshot.StoragePath.IsContainedInDirectory(rootStorage.RootPath))
                    {
                        rootStorage.StopUsingSnapshot(rdiSnapshot);
                    }
                }
            }
        }

        public DirectoryPath GetPrimaryStorageRoot()
        {
            // The first configured directory is the primary root, so at least one directory must
            // be configured.
            return _storage.First().RootPath;
        }

        public void Dispose()
        {
            if (_storage == null)
                return;

            foreach (var rdiRootStorage in _storage)
                rdiRootStorage.Dispose();
        }
    }
}
