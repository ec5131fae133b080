/*
 * Represents one stored snapshot directory whose folder name is a GUID, plus its metadata file
 * holding the computer name, solution path, last-used time and size. The public constructor
 * creates a new snapshot. Load rebuilds one from an existing directory and returns null when the
 * name is not a GUID or the metadata is missing or unreadable. A change to SizeInBytes stamps
 * LastUsedUtc and, when enabled, rewrites the metadata. SaveMetadata writes only while this
 * process owns the storage lock, unless the caller forces it.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class StoredRdiSnapshot
    {
        public const string MetadataFileName = "SnapshotMetadata.bin";
        
        private long _sizeInBytes;
        private bool _writeMetadataFile;
        private RdiStorageLockController _lockController;
        /// <summary>
        /// Serializes this instance's reads and writes of the metadata file. The storage lock
        /// decides which process may write at all.
        /// </summary>
        private readonly object _metadataFileLockHandle = new object();
        private readonly object _sizeLockHandle = new object();

        public StoredRdiSnapshot(RdiRootStorage rootStorage, Guid clientPersistentSnapshotId, DirectoryPath storagePath, FilePath clientSolutionFilePath, string computerName, bool writeMetadataFile, RdiStorageLockController lockController)
        {
            RootStorage = rootStorage;
            _lockController = lockController;
            ClientPersistentSnapshotId = clientPersistentSnapshotId;
            StoragePath = storagePath;
            ComputerName = computerName;
            LastUsedUtc = CurrentDate.UtcNow;
            ClientSolutionFilePath = clientSolutionFilePath;
            _writeMetadataFile = writeMetadataFile;
        }

        /// <summary>
        /// Loading constructor: fills the remaining properties from the metadata file, and IsInUse
        /// starts false. It throws InvalidOperationException when the metadata cannot be read, and
        /// Load turns that into null.
        /// </summary>
        private StoredRdiSnapshot(RdiRootStorage rootStorage, Guid clientPersistentSnapshotId, DirectoryPath storagePath, bool writeMetadataFile, RdiStorageLockController lockController)
        {
            RootStorage = rootStorage;
            _lockController = lockController;
            ClientPersistentSnapshotId = clientPersistentSnapshotId;
            StoragePath = storagePath;
            _writeMetadataFile = writeMetadataFile;

            StoredRdiSnapshotMetadata metadata;

            lock (_metadataFileLockHandle)
            {
                // If the metadata cannot be loaded it is null here and construction fails;
                // Load checks that the file exists first.
                metadata = StoredRdiSnapshotMetadata.TryLoadFrom(storagePath.GetFile(MetadataFileName));
            }

            if (metadata == null)
                throw new InvalidOperationException("Unable to load snapshot metadata from " + storagePath);

            ClientSolutionFilePath = FilePath.FromAbsolutePath(metadata.ClientSolutionFilePath);
            ComputerName = metadata.ComputerName;
            LastUsedUtc = metadata.LastUsedUtc;
            _sizeInBytes = metadata.SizeInBytes;
        }

        public static StoredRdiSnapshot Load(RdiRootStorage rootStorage, DirectoryPath storagePath, bool writeMetadataFile, RdiStorageLockController lockController)
        {
            Guid guid;
            try
            {
                // Folders whose names do not parse as a GUID are not treated as snapshots.
                guid = new Guid(storagePath.GetName());
            }
            catch
            {
                return null;
            }

            var metadataFile = storagePath.GetFile(MetadataFileName);
            if (!metadataFile.Exists())
                return null;

            try
            {
                return new StoredRdiSnapshot(rootStorage, guid, storagePath, writeMetadataFile, lockController);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sums every value in the dictionary without looking at its keys, so the caller must pass
        /// only this snapshot's files. For example, sizes 100 and 250 give 350. A missing directory
        /// sets the size to 0 whatever is passed. Both paths go through the setter, so a changed
        /// size may rewrite the metadata.
        /// </summary>
        public void ComputeSize(Dictionary<FilePath, long> fileSizes)
        {
            long size = 0;

            if (!StoragePath.Exists())
            {
                SizeInBytes = 0;
                return;
            }

            foreach (var fileSize in fileSizes)
                size += fileSize.Value;

            SizeInBytes = size;
        }

        public RdiRootStorage RootStorage { get; }
        public string ComputerName { get; }
        public bool IsInUse { get; set; }
        public Guid ClientPersistentSnapshotId { get; }
        public DirectoryPath StoragePath { get; }
        public FilePath ClientSolutionFilePath { get; }
        public DateTime LastUsedUtc { get; set; }

        public long SizeInBytes
        {
            get
            {
                lock (_sizeLockHandle)
                    return _sizeInBytes;
            }
            set
            {
                // If the value is unchanged, the setter returns early, so neither LastUsedUtc is
                // updated nor is the metadata written.
                if (_sizeInBytes == value)
                    return;

                lock (_sizeLockHandle)
                    _sizeInBytes = value;

                // A size change counts as use, so the timestamp saved with the metadata moves
                // forward.
                LastUsedUtc = DateTime.UtcNow;

                // Passing false means the write is skipped while another process owns the storage
                // lock.
                if (_writeMetadataFile)
                    SaveMetadata(false);
            }
        }

        public void CleanUpTestStorage(string testStorageId)
        {
            if (!StoragePath.Exists())
                return;

            // testStorageId names a subdirectory directly under the snapshot directory.
            var directoryToCleanUp = StoragePath.GetDirectory(testStorageId);
            try
            {
                if (directoryToCleanUp.Exists())
                    directoryToCleanUp.Delete();
            }
            catch (Exception e)
            {
                // It's possible to fail to delete the directory if a file handle is still open after
                // the test process has been terminated.
                Logger.LogLine("Unable to clean up directory at " + directoryToCleanUp + " because of exception: " + e);
            }
        }

        public void CleanUpSnapshotStorage(string[] testStorageIdsToKeep)
        {
            var testStorageIdsToKeepSet = testStorageIdsToKeep.ToHashSet();

            // Each subdirectory whose name is not in the keep list is queued for cleanup through
            // an event rather than deleted here. Files directly in StoragePath, such as the
            // metadata file, are never candidates.
            var candidatesForDeletion = StoragePath.GetDirectories();
            foreach (var candidateForDeletion in candidatesForDeletion)
            {
                if (!testStorageIdsToKeepSet.Contains(candidateForDeletion.GetName()))
                    EventRouter.Publish(new DirectoryCleanupRequestedEvent(candidateForDeletion));
            }
        }

        public void SaveMetadata(bool forceSave)
        {
            if (!_lockController.LockIsOwnedByThisProcess && !forceSave)
                return;

            // Creates the directory first so the write does not fail for a snapshot whose
            // directory was removed or never created.
            StoragePath.EnsureExists();

            var metadata = new StoredRdiSnapshotMetadata(ComputerName, ClientSolutionFilePath, LastUsedUtc, SizeInBytes);
            lock (_metadataFileLockHandle)
                metadata.WriteTo(StoragePath.GetFile(MetadataFileName));
        }

        public override string ToString()
        {
            return StoragePath.ToString();
        }
    }
}
