/*
 * Tracks the RDI snapshot directories under one storage root. It keeps a size per snapshot, a size
 * per file, and a running total in RdiStorageState. The constructor loads existing snapshot
 * subdirectories and starts a background size check. It then hooks a FileSystemWatcher whose
 * create, change and delete events adjust those sizes. Each size update may prune the least
 * recently used snapshots that are not in use, but only while this process owns the storage lock.
 * Callers take snapshots with GetStorageForSnapshot and release them with StopUsingSnapshot.
 * _lockHandle guards both dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Core.Grid;
using nCrunch.TestRuntime.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class RdiRootStorage : IDisposable
    {
        private readonly DirectoryPath _rootPath;
        private readonly uint _pruningThreshold;
        private readonly bool _writeMetadataFiles;
        private readonly FileSystemWatcher _fileSystemWatcher;
        private readonly IFreeDiskSpaceProvider _freeDiskSpaceProvider;

        /// <summary>
        /// Keyed by the snapshot GUID as a string, which is also the name of the snapshot's
        /// directory under the root.
        /// </summary>
        private readonly Dictionary<string, StoredRdiSnapshot> _storageByClientSnapshotPersistentId = new Dictionary<string, StoredRdiSnapshot>();
        /// <summary>
        /// Last recorded size of each tracked file. A later event for the same file subtracts this
        /// size before adding the new one, so sizes are not counted twice.
        /// </summary>
        private readonly Dictionary<FilePath, long> _fileSizesByPath = new Dictionary<FilePath, long>();

        /// <summary>
        /// Set when a pruning pass runs out of candidates while still over the threshold. It stops
        /// further passes until StopUsingSnapshot clears it.
        /// </summary>
        private bool _pruningPerformed = false;

        private readonly RdiStorageState _storageState;
        private readonly RdiStorageLockController _lockController;

        private readonly object _lockHandle = new object();

        public RdiRootStorage(DirectoryPath rootPath, long storageLimitInBytes, long reservedDiskSpaceInBytes, uint pruningThreshold, bool writeMetadataFiles = true, bool watchFiles = true)
        {
            _rootPath = rootPath;
            _writeMetadataFiles = writeMetadataFiles;
            _pruningThreshold = pruningThreshold;

            _storageState = new RdiStorageState(rootPath.AbsolutePath){
                StorageLimitInBytes      = storageLimitInBytes,
                ReservedDiskSpaceInBytes = reservedDiskSpaceInBytes
            };

            _freeDiskSpaceProvider = ServiceLocator.Get<IFreeDiskSpaceProvider>();

            _lockController = new RdiStorageLockController(rootPath);

            if (_rootPath.Exists())
            {
                Logger.LogLine("Scanning for existing RDI snapshots in " + _rootPath);
                foreach (var subDirectory in _rootPath.GetDirectories())
                    loadExistingRdiSnapshot(subDirectory);
            }
            else
                _rootPath.EnsureExists();

            // Runs after loading, so sizes taken from snapshot metadata are rechecked against the
            // files actually on disk.
            PerformSnapshotSizeVerification();

            _fileSystemWatcher = new FileSystemWatcher(rootPath.AbsolutePath);
            _fileSystemWatcher.IncludeSubdirectories = true;
            _fileSystemWatcher.InternalBufferSize = 65535;
            _fileSystemWatcher.Created += fileCreated;
            _fileSystemWatcher.Deleted += fileDeleted;
            _fileSystemWatcher.Changed += fileChanged;

            // With watchFiles false the watcher is still created but raises no events, so sizes
            // change only through explicit calls.
            if (watchFiles)
                _fileSystemWatcher.EnableRaisingEvents = true;

            // Thresholds above 100 percent are replaced with 95. Values from 0 to 100 are kept.
            if (_pruningThreshold > 100)
                _pruningThreshold = 95;
        }

        /// <summary>
        /// Copies the snapshot list under the lock and then measures the snapshots on a separate
        /// thread, so the caller does not wait on disk scans.
        /// </summary>
        public void PerformSnapshotSizeVerification()
        {
            StoredRdiSnapshot[] rdiSnapshotsWithSizeToVerify;

            lock (_lockHandle)
                rdiSnapshotsWithSizeToVerify = _storageByClientSnapshotPersistentId.Values.ToArray();

            ServiceLocator.Get<IThreadFactory>().CreateThread(() => verifyRdiSnapshotSizes(rdiSnapshotsWithSizeToVerify), "RdiSnapshotSizeVerification");
        }

        /// <summary>
        /// Recomputes each snapshot's size from its files and shifts the shared total by the
        /// difference. For example, stored 1,000 and measured 1,200 adds 200. Each file's size is
        /// also recorded so that later watcher events can replace it.
        /// </summary>
        private void verifyRdiSnapshotSizes(StoredRdiSnapshot[] rdiSnapshotsWithSizeToVerify)
        {
            Logger.LogLine("Verifying sizes of " + rdiSnapshotsWithSizeToVerify.Length + " RDI snapshots");

            foreach (var snapshot in rdiSnapshotsWithSizeToVerify)
            {
                var snapshotFileSizes = getSnapshotFileSizes(snapshot.StoragePath);

                var originalSize = snapshot.SizeInBytes;

                snapshot.ComputeSize(snapshotFileSizes);
                var newSize = snapshot.SizeInBytes;

                if (originalSize != newSize)
                    _storageState.IncrementTotalBytesInUse(newSize - originalSize);

                foreach (var fileSize in snapshotFileSizes)
                {
                    lock (_lockHandle)
                    {
                        _fileSizesByPath[fileSize.Key] = fileSize.Value;
                    }
                }
            }

            Logger.LogLine("RDI snapshot size verification complete");
        }

        /// <summary>
        /// A snapshot whose directory is missing gives an empty map, so its computed size comes
        /// from no files.
        /// </summary>
        private Dictionary<FilePath, long> getSnapshotFileSizes(DirectoryPath storagePath)
        {
            if (!storagePath.Exists())
                return new Dictionary<FilePath, long>(0);

            var allFiles = storagePath.GetAllFiles();
            var dictionary = new Dictionary<FilePath, long>(allFiles.Count);

            foreach (var file in allFiles)
                dictionary[file] = file.GetSize();

            return dictionary;
        }

        /// <summary>
        /// Load failures are caught by ErrorHandler. A null result (not a valid snapshot) is logged
        /// and skipped, so it is neither tracked nor counted in the total.
        /// </summary>
        private void loadExistingRdiSnapshot(DirectoryPath storagePath)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var loadedSnapshot = StoredRdiSnapshot.Load(this, storagePath, _writeMetadataFiles, _lockController);

                if (loadedSnapshot == null)
                {
                    Logger.LogLine("RDI Snapshot at " + storagePath + " was not loaded because it did not meet the requirements of being a valid snapshot");
                    return;
                }

                _storageByClientSnapshotPersistentId[loadedSnapshot.ClientPersistentSnapshotId.ToString()] = loadedSnapshot;
                _storageState.IncrementTotalBytesInUse(loadedSnapshot.SizeInBytes);

                Logger.LogLine("Loaded RDI snapshot at " + loadedSnapshot.StoragePath + " with size " + _storageState.TotalBytesInUse);
            });
        }

        /// <summary>
        /// Finds the owning snapshot from the file's directory name, then from that directory's
        /// parent. For example, root/&lt;guid&gt;/x matches on &lt;guid&gt;. For
        /// root/&lt;guid&gt;/&lt;test&gt;/x, &lt;test&gt; is tried first and then &lt;guid&gt;.
        /// Files nested deeper are not matched.
        /// </summary>
        private StoredRdiSnapshot getSnapshotWithFile(FilePath file)
        {
            var snapshotId = file.Directory.GetName();
            if (snapshotId == null)
                return null;

            var snapshot = _storageByClientSnapshotPersistentId.TryGet(snapshotId);
            if (snapshot != null)
                return snapshot;

            var snapshotParentId = file.Directory.Directory.GetName();
            if (snapshotParentId == null)
                return null;

            return _storageByClientSnapshotPersistentId.TryGet(snapshotParentId);
        }

        /// <summary>
        /// Files with the .bin extension still count toward their snapshot's size but are left out
        /// of the storage-wide total.
        /// </summary>
        private bool isRollingLogFile(FilePath file)
        {
            return file.HasExtension("bin");
        }

        /// <summary>
        /// A metadata file appearing for an unknown snapshot causes that snapshot to be loaded from
        /// the file's directory and registered.
        /// </summary>
        private void ensureSnapshotIsTracked(FilePath metadataFile)
        {
            lock (_lockHandle)
            {
                var snapshot = getSnapshotWithFile(metadataFile);
                if (snapshot == null)
                {
                    snapshot = StoredRdiSnapshot.Load(this, metadataFile.Directory, _writeMetadataFiles, _lockController);
                    _storageByClientSnapshotPersistentId[snapshot.ClientPersistentSnapshotId.ToString()] = snapshot;
                }
            }
        }

        /// <summary>
        /// A created path may be a directory; if so, every file already inside it is recorded.
        /// Otherwise the single file is recorded.
        /// </summary>
        private void fileCreated(object sender, FileSystemEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var directory = DirectoryPath.FromAbsolutePath(e.FullPath);
                if (directory.Exists())
                {
                    foreach (var file in directory.GetAllFiles())
                        updateTrackedFileSize(file);
                }
                else
                    updateTrackedFileSize(FilePath.FromAbsolutePath(e.FullPath));
            });
        }

        private void fileChanged(object sender, FileSystemEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => updateTrackedFileSize(FilePath.FromRelativePath(e.FullPath)));
        }

        /// <summary>
        /// The metadata file only triggers tracking and is not counted here. For other files, the
        /// old recorded size is replaced by the new one: previous 300 and now 500 moves the
        /// snapshot by +200, and the total by the same amount unless the file is a rolling log.
        /// Files with no known snapshot are ignored. Pruning is then checked while the lock is
        /// still held; Monitor locks are reentrant, so the nested locks in pruning do not block.
        /// </summary>
        private void updateTrackedFileSize(FilePath path)
        {
            if (path.GetFileName() == "SnapshotMetadata.bin")
            {
                ensureSnapshotIsTracked(path);
                return;
            }

            var isRollingLogFile = this.isRollingLogFile(path);

            lock (_lockHandle)
            {
                var snapshot = getSnapshotWithFile(path);
                if (snapshot == null)
                    return;

                var size = path.GetSize();

                long previousSize;
                if (_fileSizesByPath.TryGetValue(path, out previousSize))
                {
                    if (!isRollingLogFile)
                        _storageState.IncrementTotalBytesInUse(-previousSize);

                    snapshot.SizeInBytes -= previousSize;
                }

                _fileSizesByPath[path] = size;

                snapshot.SizeInBytes += size;
                if (!isRollingLogFile)
                    _storageState.IncrementTotalBytesInUse(size);

                pruneSnapshots();
            }
        }

        /// <summary>
        /// The file list is taken before locking. Bookkeeping is then removed under the lock, and
        /// the directory is deleted after the lock is released. Any failure is handled by
        /// ErrorHandler instead of propagating.
        /// </summary>
        public void PruneSnapshot(StoredRdiSnapshot snapshot)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var allSnapshotFiles = snapshot.StoragePath.GetAllFiles();

                lock (_lockHandle)
                {
                    Logger.LogLine(LogVerbosity.Verbose, "Pruning unused RDI snapshot at " + snapshot.StoragePath + " to free up " + snapshot.SizeInBytes + " bytes");
                    _storageState.IncrementTotalBytesInUse(-snapshot.SizeInBytes);
                    _storageByClientSnapshotPersistentId.Remove(snapshot.ClientPersistentSnapshotId.ToString());

                    foreach (var file in allSnapshotFiles)
                        _fileSizesByPath.Remove(file);
                }

                snapshot.StoragePath.Delete();
            });
        }

        /// <summary>
        /// Only the process that owns the storage lock prunes. Snapshots that are not in use are
        /// removed oldest LastUsedUtc first, and the pass returns as soon as usage drops below the
        /// threshold. If every candidate is removed and usage is still over, _pruningPerformed is
        /// set.
        /// </summary>
        private void pruneSnapshots()
        {
            if (!_lockController.LockIsOwnedByThisProcess)
                return;

            if (_pruningPerformed)
                return;

            if (HasExceededPruningThreshold())
            {
                lock (_lockHandle)
                {
                    foreach (var snapshot in _storageByClientSnapshotPersistentId.Values.Where(s => !s.IsInUse).OrderBy(s => s.LastUsedUtc).ToArray())
                    {
                        PruneSnapshot(snapshot);

                        if (!HasExceededPruningThreshold())
                            return;
                    }
                }

                _pruningPerformed = true;
            }
        }

        public long TotalBytesInUse
        {
            get { return _storageState.TotalBytesInUse; }
        }

        /// <summary>
        /// Only files with a recorded size affect the counts. The map entry is removed even when no
        /// owning snapshot is found.
        /// </summary>
        private void fileDeleted(object sender, FileSystemEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var file = FilePath.FromRelativePath(e.FullPath);
                
                lock (_lockHandle)
                {
                    if (_fileSizesByPath.ContainsKey(file))
                    {
                        var fileSize = _fileSizesByPath[file];
                        var snapshot = getSnapshotWithFile(file);
                        if (snapshot != null)
                        {
                            snapshot.SizeInBytes -= fileSize;
                            if (!isRollingLogFile(file))
                                _storageState.IncrementTotalBytesInUse(-fileSize);
                        }

                        _fileSizesByPath.Remove(file);
                    }
                }
            });
        }

        public void Dispose()
        {
            _fileSystemWatcher.Dispose();
            _lockController.Dispose();
        }

        public DirectoryPath RootPath
        {
            get { return _rootPath; }
        }

        public RdiStorageState StorageState
        {
            get { return _storageState; }
        }

        public bool LockIsOwnedByThisProcess
        {
            get { return _lockController.LockIsOwnedByThisProcess; }
        }

        /// <summary>
        /// The directory is named by the GUID string, matching the dictionary key, so
        /// getSnapshotWithFile can map its files back to it.
        /// </summary>
        private DirectoryPath createStorageDirectory(Guid clientSnapshotPersistentId)
        {
            var directory = _rootPath.GetDirectory(clientSnapshotPersistentId.ToString());
            directory.EnsureExists();
            return directory;
        }

        /// <summary>
        /// An existing entry is reused only if its SnapshotMetadata.bin still exists on disk.
        /// Otherwise a new snapshot replaces the entry, and its metadata is written when metadata
        /// writing is enabled. In both cases the result is marked in use.
        /// </summary>
        public StoredRdiSnapshot GetStorageForSnapshot(Guid clientSnapshotPersistentId, NodeUsageIdentifier usageIdentifier)
        {
            lock (_lockHandle)
            {
                var result = _storageByClientSnapshotPersistentId.TryGet(clientSnapshotPersistentId.ToString());

                if (result != null && result.StoragePath.GetFile("SnapshotMetadata.bin").Exists())
                {
                    Logger.LogLine("Returning existing RDI snapshot (" + result.StoragePath + ") for client: " + usageIdentifier);
                    result.IsInUse = true;
                    return result;
                }

                result = new StoredRdiSnapshot(this, clientSnapshotPersistentId, createStorageDirectory(clientSnapshotPersistentId), usageIdentifier.SolutionFilePath, usageIdentifier.ComputerName, _writeMetadataFiles, _lockController);
                _storageByClientSnapshotPersistentId[clientSnapshotPersistentId.ToString()] = result;

                if (_writeMetadataFiles)
                    result.SaveMetadata(isNewSnapshot: true);

                result.IsInUse = true;
                Logger.LogLine("Allocated new RDI snapshot (" + result.StoragePath + ") for client: " + usageIdentifier);
                return result;
            }
        }

        /// <summary>
        /// Clearing _pruningPerformed lets the next size change try pruning again, because this
        /// snapshot has just become a candidate.
        /// </summary>
        public void StopUsingSnapshot(StoredRdiSnapshot snapshot)
        {
            snapshot.IsInUse = false;
            _pruningPerformed = false;
        }

        public StoredRdiSnapshot[] GetSnapshots()
        {
            lock (_lockHandle)
                return _storageByClientSnapshotPersistentId.Values.ToArray();
        }

        /// <summary>
        /// Reads snapshots fresh from every subdirectory without registering them or changing the
        /// totals. Invalid or failing directories are skipped.
        /// </summary>
        public StoredRdiSnapshot[] LoadAllSnapshotsFromDisk()
        {
            var snapshots = new List<StoredRdiSnapshot>();

            foreach (var storageDirectory in _rootPath.GetDirectories())
            {
                ErrorHandler.DoWithErrorHandling(() =>
                {
                    var snapshot = StoredRdiSnapshot.Load(this, storageDirectory, _writeMetadataFiles, _lockController);
                    if (snapshot != null)
                        snapshots.Add(snapshot);
                });
            }

            return snapshots.ToArray();
        }

        /// <summary>
        /// Queries the free space of the root's drive on every call and delegates the decision to
        /// RdiSnapshotPruningCalculator.
        /// </summary>
        public bool HasExceededPruningThreshold()
        {
            return RdiSnapshotPruningCalculator.CheckIfPruningShouldBePerformed(
                _storageState.StorageLimitInBytes,
                _storageState.ReservedDiskSpaceInBytes,
                _pruningThreshold,
                _freeDiskSpaceProvider.GetFreeDiskSpace(_rootPath.Root),
                _storageState.TotalBytesInUse);
        }

        public long GetAvailableSpace()
        {
            return RdiSnapshotPruningCalculator.CalculateUsableSpace(
                _storageState.StorageLimitInBytes,
                _storageState.ReservedDiskSpaceInBytes,
                _freeDiskSpaceProvider.GetFreeDiskSpace(_rootPath.Root),
                _storageState.TotalBytesInUse);
        }
    }
}
