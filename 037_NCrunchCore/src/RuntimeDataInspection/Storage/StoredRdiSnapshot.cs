/*
 * Tracks one stored snapshot directory. The directory is named by a GUID and holds a metadata file
 * with the computer name, solution path, last-used time and size. A snapshot is either created
 * through the public constructor or read by Load, which returns null when the name is not a GUID
 * or the metadata is missing or unreadable. A size change updates the last-used time and, when
 * enabled, saves the metadata. That save writes only if the lock controller reports that this
 * process owns the lock, unless the caller forces it. One lock guards the size field; another
 * keeps this instance's metadata reads and writes from overlapping. The cleanup methods either
 * delete a test directory directly or publish cleanup events for directories that should not be
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class StoredRdiSnapshot
    {
        public RdiRootStorage RootStorage { get; }

        public const string MetadataFileName = "SnapshotMetadata.bin";
        
        private long _sizeInBytes;
        private readonly object _metadataFileLockHandle = new object();
        private readonly object _sizeLockHandle = new object();
        /// <summary>
        /// When false, size changes never write the metadata file; SaveMetadata can still be called
        /// directly.
        /// </summary>
        private bool _writeMetadataFile;
        private RdiStorageLockController _lockController;

        public StoredRdiSnapshot(RdiRootStorage rootStorage, Guid clientPersistentSnapshotId, DirectoryPath storagePath, FilePath clientSolutionFilePath, string computerName, bool writeMetadataFile, RdiStorageLockController lockController)
        {
            RootStorage = rootStorage;
            _lockController = lockController;
            ClientPersistentSnapshotId = clientPersistentSnapshotId;
            StoragePath = storagePath;
            ComputerName = computerName;
            // A new snapshot counts as used at the moment it is created.
            LastUsedUtc = CurrentDate.UtcNow;
            ClientSolutionFilePath = clientSolutionFilePath;
            _writeMetadataFile = writeMetadataFile;
        }

        /// <summary>
        /// Loading constructor; it throws when the metadata file cannot be read, and Load then
        /// returns null.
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
                metadata = StoredRdiSnapshotMetadata.TryLoadFrom(storagePath.GetFile(MetadataFileName));

            if (metadata == null)
                throw new InvalidOperationException("Unable to load snapshot metadata from " + storagePath);

            // All four values come from the metadata file; IsInUse starts false.
            ClientSolutionFilePath = FilePath.FromAbsolutePath(metadata.ClientSolutionFilePath);
            ComputerName = metadata.ComputerName;
            LastUsedUtc = metadata.LastUsedUtc;
            _sizeInBytes = metadata.SizeInBytes;
        }

        public static StoredRdiSnapshot Load(RdiRootStorage rootStorage, DirectoryPath storagePath, bool writeMetadataFile, RdiStorageLockController lockController)
        {
            // We can assume snapshots always have guid values as their names.
            Guid dirName;
            try
            {
                // The Guid constructor throws on any non-GUID name, and the catch turns that into
                // null so such directories are skipped.
                dirName = new Guid(storagePath.GetName());
            }
            catch
            {
                // Best effort if our assumption turns out to be wrong.
                return null;
            }

            var metadataFile = storagePath.GetFile(MetadataFileName);

            // A missing file returns null before construction. An unreadable file still reaches
            // the constructor, whose exception is caught below.
            if (!metadataFile.Exists())
                return null;

            try
            {
                return new StoredRdiSnapshot(rootStorage, dirName, storagePath, writeMetadataFile, lockController);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds up every value in the dictionary without filtering by path, so the caller must pass
        /// only this snapshot's files. For example, sizes 100 and 250 give 350. A missing directory
        /// gives 0 whatever is passed.
        /// </summary>
        public void ComputeSize(Dictionary<FilePath, long> fileSizes)
        {
            var sizeInBytes = 0L;

            if (!StoragePath.Exists())
            {
                SizeInBytes = 0;
                return;
            }

            foreach (var entry in fileSizes)
                sizeInBytes += entry.Value;

            SizeInBytes = sizeInBytes;
        }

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
                // Setting the same size returns early, so LastUsedUtc and the file are left
                // unchanged.
                if (_sizeInBytes == value)
                    return;

                lock (_sizeLockHandle)
                    _sizeInBytes = value;
                // The save is not forced, so it still writes nothing unless this process owns the
                // lock.
                LastUsedUtc = DateTime.UtcNow;

                if (_writeMetadataFile)
                    SaveMetadata(false);
            }
        }

        public void CleanUpTestStorage(string testStorageId)
        {
            // A missing snapshot or test directory is a no-op, and deletion errors are logged
            // instead of thrown.
            if (!StoragePath.Exists())
                return;

            var testDirectory = StoragePath.GetDirectory(testStorageId);

            try
            {
                if (testDirectory.Exists())
                    testDirectory.Delete();
            }
            catch (Exception ex)
            {
                Logger.LogLine("Unable to clean up directory at " + testDirectory + " because of exception: " + ex);
            }
        }

        public void CleanUpSnapshotStorage(string[] testStorageIdsToKeep)
        {
            // Every subdirectory whose name is not in the list gets a cleanup event, and the
            // deletion happens wherever that event is handled. An empty list marks all
            // subdirectories.
            var idsToKeep = testStorageIdsToKeep.ToHashSet();
            foreach (var testStorageDir in StoragePath.GetDirectories())
            {
                if (!idsToKeep.Contains(testStorageDir.GetName()))
                    EventRouter.Publish(new DirectoryCleanupRequestedEvent(testStorageDir));
            }
        }

        public void SaveMetadata(bool forceSave)
        {
            // Without lock ownership, only a forced save writes.
            if (!_lockController.LockIsOwnedByThisProcess && !forceSave)
                return;

            // The directory is created first so the first save has somewhere to write.
            StoragePath.EnsureExists();
            // The current values are captured before the file lock is taken.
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
