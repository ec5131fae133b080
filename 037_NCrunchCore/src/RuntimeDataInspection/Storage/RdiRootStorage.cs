/*
 * Tracks RDI snapshot directories under one storage root and keeps a size for each snapshot plus a
 * running total of bytes in use, so that old, idle snapshots can be pruned when usage nears the
 * configured limit or eats into reserved free space. The constructor loads any snapshot
 * subdirectories already present, starts a background recount of their file sizes, and starts a
 * FileSystemWatcher. The watcher's created, changed and deleted events adjust the per-file sizes
 * and the owning snapshot's size, and a size change can start a pruning pass. Pruning runs only
 * while the storage lock controller says this process owns the root. One lock handle guards both
 * dictionaries against the watcher threads, the verification thread and outside callers.
 * RdiSnapshotPruningCalculator holds the threshold and usable-space arithmetic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Core.Grid;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class RdiRootStorage : IDisposable
    {
        /// <summary>
        /// Snapshots keyed by the string form of their client persistent snapshot Guid.
        /// createStorageDirectory uses the same string as the snapshot's directory name, which is
        /// what lets getSnapshotWithFile map a file path back to its snapshot.
        /// </summary>
        private Dictionary<string, StoredRdiSnapshot> _storageByClientSnapshotPersistentId = new Dictionary<string, StoredRdiSnapshot>();
        /// <summary>
        /// Last known size of each file seen. When a file changes or is deleted, its old size is
        /// taken back out before any new size is added, so totals are not counted twice.
        /// </summary>
        private Dictionary<FilePath, long> _fileSizesByPath = new Dictionary<FilePath, long>();

        private DirectoryPath _rootPath;
        /// <summary>
        /// Percentage of the limit at which pruning starts. Any value above 100 is replaced by 95
        /// at the end of the constructor.
        /// </summary>
        private uint _pruningThreshold;
        private readonly bool _writeMetadataFiles;
        private readonly FileSystemWatcher _fileSystemWatcher;
        private readonly IFreeDiskSpaceProvider _freeDiskSpaceProvider;
        /// <summary>
        /// Set when a pruning pass removed every idle snapshot and usage was still over the
        /// threshold, so later file events skip further passes. StopUsingSnapshot clears it,
        /// because a newly idle snapshot becomes something that can be pruned.
        /// </summary>
        private bool _pruningPerformed;
        private readonly RdiStorageState _storageState;
        private readonly RdiStorageLockController _lockController;

        private readonly object _lockHandle = new object();

        public RdiRootStorage(DirectoryPath rootPath, long storageLimitInBytes, long reservedDiskSpaceInBytes, uint pruningThreshold, bool writeMetadataFiles = true, bool watchFiles = true)
        {
            _rootPath = rootPath;
            _writeMetadataFiles = writeMetadataFiles;
            _pruningThreshold = pruningThreshold;
            _storageState = new RdiStorageState(rootPath.AbsolutePath);
            _storageState.StorageLimitInBytes = storageLimitInBytes;
            _storageState.ReservedDiskSpaceInBytes = reservedDiskSpaceInBytes;
            _freeDiskSpaceProvider = ServiceLocator.Get<IFreeDiskSpaceProvider>();
            _lockController = new RdiStorageLockController(rootPath);

            // Existing subdirectories are loaded as snapshots. A missing root is created so that
            // the watcher below has a directory to watch.
            if (_rootPath.Exists())
            {
                Logger.LogLine("Scanning for existing RDI snapshots in " + _rootPath);

                IEnumerable<DirectoryPath> directories = _rootPath.GetDirectories();
                foreach (DirectoryPath directory in directories)
                    loadExistingRdiSnapshot(directory);
            }
            else
                _rootPath.EnsureExists();

            // Recomputes sizes of the snapshots just loaded on a separate thread, so the
            // constructor does not wait for a full file scan.
            PerformSnapshotSizeVerification();

            _fileSystemWatcher = new FileSystemWatcher(rootPath.AbsolutePath);
            _fileSystemWatcher.IncludeSubdirectories = true;
            // A larger buffer lowers the chance of the watcher overflowing and dropping events
            // when many files are written in a burst.
            _fileSystemWatcher.InternalBufferSize = 65535;
            _fileSystemWatcher.Created += fileCreated;
            _fileSystemWatcher.Deleted += fileDeleted;
            _fileSystemWatcher.Changed += fileChanged;

            // With watchFiles false the handlers stay attached but no events are raised. Sizes
            // then change only through loading, verification and explicit pruning.
            if (watchFiles)
                _fileSystemWatcher.EnableRaisingEvents = true;

            if (_pruningThreshold > 100)
                _pruningThreshold = 95;
        }

        /// <summary>
        /// The snapshot list is copied under the lock so the verification thread works on a fixed
        /// set while the dictionary keeps changing.
        /// </summary>
        public void PerformSnapshotSizeVerification()
        {
            StoredRdiSnapshot[] rdiSnapshotsWithSizeToVerify;

            lock (_lockHandle)
                rdiSnapshotsWithSizeToVerify = _storageByClientSnapshotPersistentId.Values.ToArray();

            ServiceLocator.Get<IThreadFactory>().CreateThread(() => verifyRdiSnapshotSizes(rdiSnapshotsWithSizeToVerify), "RdiSnapshotSizeVerification");
        }

        /// <summary>
        /// Rescans each snapshot's directory, lets ComputeSize recompute from the fresh sizes, and
        /// applies only the difference to the total. For example, a stored size of 1000 that
        /// rescans to 1200 adds 200. Each file's size is then recorded so later watcher events
        /// subtract the right old value.
        /// </summary>
        private void verifyRdiSnapshotSizes(StoredRdiSnapshot[] rdiSnapshotsWithSizeToVerify)
        {
            Logger.LogLine("Verifying sizes of " + rdiSnapshotsWithSizeToVerify.Length + " RDI snapshots");

            foreach (StoredRdiSnapshot snapshot in rdiSnapshotsWithSizeToVerify)
            { 
                Dictionary<FilePath, long> updatedFileSizesByPath = getSnapshotFileSizes(snapshot.StoragePath);
                long oldSize = snapshot.SizeInBytes;
                snapshot.ComputeSize(updatedFileSizesByPath);
                long sizeInBytes = snapshot.SizeInBytes;
                if (oldSize != sizeInBytes)
                    _storageState.IncrementTotalBytesInUse(sizeInBytes - oldSize);

                foreach (var fileAndSize in updatedFileSizesByPath)
                {
                    lock (_lockHandle)
                        _fileSizesByPath[fileAndSize.Key] = fileAndSize.Value;
                }
            }

            Logger.LogLine("RDI snapshot size verification complete");
        }

        private Dictionary<FilePath, long> getSnapshotFileSizes(DirectoryPath storagePath)
        {
            // A snapshot whose directory has gone yields an empty map rather than an error.
            if (!storagePath.Exists())
                return new Dictionary<FilePath, long>(0);

            IList<FilePath> allFiles = storagePath.GetAllFiles();
            Dictionary<FilePath,long> fileSizesByPath = new Dictionary<FilePath, long>(allFiles.Count);
            foreach (FilePath file in allFiles)
                fileSizesByPath[file] = file.GetSize();
            return fileSizesByPath;
        }

        private void loadExistingRdiSnapshot(DirectoryPath storagePath)
        {
            // ErrorHandler catches a failure for one directory, so the constructor's loop still
            // loads the remaining directories.
            ErrorHandler.DoWithErrorHandling(() =>
            {
                StoredRdiSnapshot snapshot = StoredRdiSnapshot.Load(this, storagePath, _writeMetadataFiles, _lockController);
                // Load returns null for a directory that is not a valid snapshot; such a directory
                // is skipped and adds nothing to the total.
                if (snapshot == null)
                {
                    Logger.LogLine("RDI Snapshot at " + storagePath + " was not loaded because it did not meet the requirements of being a valid snapshot");
                    return;
                }

                _storageByClientSnapshotPersistentId[snapshot.ClientPersistentSnapshotId.ToString()] = snapshot;

                _storageState.IncrementTotalBytesInUse(snapshot.SizeInBytes);
                Logger.LogLine("Loaded RDI snapshot at " + snapshot.StoragePath + " with size " + _storageState.TotalBytesInUse);
            });
        }

        /// <summary>
        /// Tries the file's own directory name, then its parent directory's name, as a snapshot
        /// key. A file directly in a snapshot directory or one level below it matches; a deeper
        /// file returns null and its events are ignored. Callers hold _lockHandle.
        /// </summary>
        private StoredRdiSnapshot getSnapshotWithFile(FilePath file)
        {
            string directoryName = file.Directory.GetName();
            if (directoryName == null)
                return null;

            StoredRdiSnapshot snapshot = _storageByClientSnapshotPersistentId.TryGet(directoryName);
            if (snapshot != null)
                return snapshot;

            string parentDirectory = file.Directory.Directory.GetName();
            if (parentDirectory == null)
                return null;

            return _storageByClientSnapshotPersistentId.TryGet(parentDirectory);
        }

        /// <summary>
        /// Files with a .bin extension count toward their snapshot's size but are left out of the
        /// root's total bytes in use.
        /// </summary>
        private bool isRollingLogFile(FilePath file)
        {
            return file.HasExtension("bin");
        }

        /// <summary>
        /// Runs when a metadata file appears. If no snapshot owns the file yet, it loads one from
        /// the file's directory and registers it, so snapshots created by other processes sharing
        /// the root become tracked.
        /// </summary>
        private void ensureSnapshotIsTracked(FilePath metadataFile)
        {
            lock (_lockHandle)
            {
                StoredRdiSnapshot snapshot = getSnapshotWithFile(metadataFile);
                if (snapshot != null)
                    return;
                snapshot = StoredRdiSnapshot.Load(this, metadataFile.Directory, _writeMetadataFiles, _lockController);
                _storageByClientSnapshotPersistentId[snapshot.ClientPersistentSnapshotId.ToString()] = snapshot;
            }
        }

        private void fileCreated(object sender, FileSystemEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // A Created event can name a directory. In that case every file found inside it is
                // processed.
                DirectoryPath directory = DirectoryPath.FromAbsolutePath(e.FullPath);
                if (directory.Exists())
                {
                    foreach (FilePath file in directory.GetAllFiles())
                        updateTrackedFileSize(file);
                    return;
                }

                updateTrackedFileSize(FilePath.FromAbsolutePath(e.FullPath));
            });
        }

        private void fileChanged(object sender, FileSystemEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                FilePath file = FilePath.FromRelativePath(e.FullPath);
                updateTrackedFileSize(file);
            });
        }

        /// <summary>
        /// Replaces the file's previous size with its current size. For example, a file tracked at
        /// 300 that is now 500 gives its snapshot -300 and then +500; the root total changes the
        /// same way unless the file is a rolling log. Metadata files return early and are not
        /// counted. Files outside any tracked snapshot are ignored. The pruning check runs while
        /// the lock is still held.
        /// </summary>
        private void updateTrackedFileSize(FilePath path)
        {
            if (path.GetFileName() == "SnapshotMetadata.bin")
            {
                ensureSnapshotIsTracked(path);
                return;
            }

            bool rollingLogFile = isRollingLogFile(path);

            lock (_lockHandle)
            {
                var snapshot = getSnapshotWithFile(path);
                if (snapshot == null)
                    return;

                long fileSize = path.GetSize();

                long existingSize;
                if (_fileSizesByPath.TryGetValue(path, out existingSize))
                {
                    if (!rollingLogFile)
                        _storageState.IncrementTotalBytesInUse(-existingSize);
                    snapshot.SizeInBytes -= existingSize;
                }

                _fileSizesByPath[path] = fileSize;

                snapshot.SizeInBytes += fileSize;
                if (!rollingLogFile)
                    _storageState.IncrementTotalBytesInUse(fileSize);

                pruneSnapshots();
            }
        }

        /// <summary>
        /// The file list is read before taking the lock, the bookkeeping is removed under the lock,
        /// and the directory is deleted afterwards. The watcher's delete events for these files
        /// then find no entry in _fileSizesByPath and change nothing.
        /// </summary>
        public void PruneSnapshot(StoredRdiSnapshot snapshot)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                IList<FilePath> filesContainedInSnapshot = snapshot.StoragePath.GetAllFiles();

                lock (_lockHandle)
                {
                    Logger.LogLine(LogVerbosity.Information, "Pruning unused RDI snapshot at " + snapshot.StoragePath
                                                             + " to free up " + snapshot.SizeInBytes + " bytes");
            
                    _storageState.IncrementTotalBytesInUse(-snapshot.SizeInBytes);
                    _storageByClientSnapshotPersistentId.Remove(snapshot.ClientPersistentSnapshotId.ToString());
                    foreach (FilePath path in filesContainedInSnapshot)
                        _fileSizesByPath.Remove(path);
                }

                snapshot.StoragePath.Delete();
            });
        }

        /// <summary>
        /// Runs only while this process holds the storage lock and no exhausted pass is recorded.
        /// It removes idle snapshots oldest LastUsedUtc first, rechecks the threshold after each
        /// one, and stops as soon as usage is under it. The array copy is needed because
        /// PruneSnapshot removes entries from the dictionary while the loop runs. The C# lock is
        /// reentrant, so PruneSnapshot's own lock on the same handle does not block.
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
                    foreach (StoredRdiSnapshot unusedSnapshot in _storageByClientSnapshotPersistentId.Values.Where(s => !s.IsInUse).OrderBy(s => s.LastUsedUtc).ToArray())
                    {
                        PruneSnapshot(unusedSnapshot);

                        if (!HasExceededPruningThreshold())
                            return;
                    }
                }

                _pruningPerformed = true;
            }
        }

        public long TotalBytesInUse => _storageState.TotalBytesInUse;

        /// <summary>
        /// Subtracts the file's last known size from its snapshot and, unless the file is .bin,
        /// from the root total. Untracked paths are ignored. The size entry is removed even when no
        /// snapshot is found for the file.
        /// </summary>
        private void fileDeleted(object sender, FileSystemEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                FilePath path = FilePath.FromRelativePath(e.FullPath);

                lock (_lockHandle)
                {
                    if (_fileSizesByPath.ContainsKey(path))
                    {
                        long existingSize = _fileSizesByPath[path];
                        var snapshot = getSnapshotWithFile(path);
                        if (snapshot != null)
                        {
                            snapshot.SizeInBytes -= existingSize;
                            if (!isRollingLogFile(path))
                                _storageState.IncrementTotalBytesInUse(-existingSize);
                        }

                        _fileSizesByPath.Remove(path);
                    }
                }
            });
        }

        public void Dispose()
        {
            _fileSystemWatcher.Dispose();
            _lockController.Dispose();
        }

        public DirectoryPath RootPath => _rootPath;
        public RdiStorageState StorageState => _storageState;
        public bool LockIsOwnedByThisProcess => _lockController.LockIsOwnedByThisProcess;

        /// <summary>
        /// The directory is named with the Guid string, which matches the dictionary key.
        /// </summary>
        private DirectoryPath createStorageDirectory(Guid clientSnapshotPersistentId)
        {
            DirectoryPath storagePath = _rootPath.GetDirectory(clientSnapshotPersistentId.ToString());
            storagePath.EnsureExists();
            return storagePath;
        }

        /// <summary>
        /// Reuses a tracked snapshot only if its metadata file still exists on disk. Otherwise it
        /// creates the directory and a new StoredRdiSnapshot, which replaces any stale entry for
        /// that Guid. Either way the snapshot is marked in use, which keeps pruneSnapshots from
        /// selecting it.
        /// </summary>
        public StoredRdiSnapshot GetStorageForSnapshot(Guid clientSnapshotPersistentId, NodeUsageIdentifier usageIdentifier)
        {
            lock (_lockHandle)
            {
                StoredRdiSnapshot snapshot = _storageByClientSnapshotPersistentId.TryGet(clientSnapshotPersistentId.ToString());
                if (snapshot != null && snapshot.StoragePath.GetFile("SnapshotMetadata.bin").Exists())
                {
                    Logger.LogLine("Returning existing RDI snapshot (" + snapshot.StoragePath + ") for client: " + usageIdentifier);

                    snapshot.IsInUse = true;
                    return snapshot;
                }

                DirectoryPath storagePath = createStorageDirectory(clientSnapshotPersistentId);

                snapshot = new StoredRdiSnapshot(this, clientSnapshotPersistentId, storagePath, usageIdentifier.SolutionFilePath, usageIdentifier.ComputerName, _writeMetadataFiles, _lockController);
                _storageByClientSnapshotPersistentId[clientSnapshotPersistentId.ToString()] = snapshot;

                if (_writeMetadataFiles)
                    snapshot.SaveMetadata(true);

                snapshot.IsInUse = true;

                Logger.LogLine("Allocated new RDI snapshot (" + snapshot.StoragePath + ") for client: " + usageIdentifier);

                return snapshot;
            }
        }

        /// <summary>
        /// Clearing the flag lets the next file event run a pruning pass that can now consider this
        /// snapshot.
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
        /// Unlike GetSnapshots, this reads every subdirectory fresh from disk. It neither registers
        /// the results nor changes any totals.
        /// </summary>
        public StoredRdiSnapshot[] LoadAllSnapshotsFromDisk()
        {
            List<StoredRdiSnapshot> snapshots = new List<StoredRdiSnapshot>();
            foreach (DirectoryPath storageDirectory in _rootPath.GetDirectories())
                ErrorHandler.DoWithErrorHandling(() =>
                {
                    StoredRdiSnapshot snapshot = StoredRdiSnapshot.Load(this, storageDirectory, _writeMetadataFiles, _lockController);
                    if (snapshot != null)
                        snapshots.Add(snapshot);
                });

            return snapshots.ToArray();
        }

        public bool HasExceededPruningThreshold()
        {
            return RdiSnapshotPruningCalculator.CheckIfPruningShouldBePerformed(_storageState.StorageLimitInBytes, _storageState.ReservedDiskSpaceInBytes, _pruningThreshold, _freeDiskSpaceProvider.GetFreeDiskSpace(_rootPath.Root), _storageState.TotalBytesInUse);
        }

        public long GetAvailableSpace()
        {
            return RdiSnapshotPruningCalculator.CalculateUsableSpace(_storageState.StorageLimitInBytes, _storageState.ReservedDiskSpaceInBytes, _freeDiskSpaceProvider.GetFreeDiskSpace(_rootPath.Root), _storageState.TotalBytesInUse);
        }
    }

    /// <summary>
    /// Pure arithmetic that decides when to prune and how much space remains; the counts come from
    /// RdiRootStorage.
    /// </summary>
    public static class RdiSnapshotPruningCalculator
    {
        /// <summary>
        /// Runs two independent tests, and each is skipped when its setting is zero or less. Limit
        /// test: a 1000 MB limit at threshold 90 prunes from 900 MB in use. Reserved-space test:
        /// 2000 free, 500 used and 1000 reserved give (2000+500-1000)*0.9 = 1350, so pruning starts
        /// once usage reaches 1350. Free space plus usage stands for the room the storage would
        /// have if it held nothing.
        /// </summary>
        public static bool CheckIfPruningShouldBePerformed(long storageLimitInBytes, long reservedDiskSpaceInBytes, uint pruningThreshold, long freeDiskSpace, long totalBytesInUse)
        {
            if (storageLimitInBytes > 0)
            {
                long usageThreshold = (long) (storageLimitInBytes*(pruningThreshold/100.0));
                if (totalBytesInUse >= usageThreshold)
                {
                    Logger.LogLine("Pruning RDI snapshots is required because total bytes in use ("+totalBytesInUse+") >= storage limit threshold ("+usageThreshold+")");
                    return true;
                }
            }

            if (reservedDiskSpaceInBytes > 0)
            {
                long usageThreshold = (long) ((freeDiskSpace + totalBytesInUse - reservedDiskSpaceInBytes)*(pruningThreshold/100.0));
                if (totalBytesInUse >= usageThreshold)
                {
                    Logger.LogLine("Pruning RDI snapshots is required because total bytes in use ("+totalBytesInUse+") >= free space threshold ("+usageThreshold+")");
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Returns the smaller of free disk space beyond the reserve and the unused part of the
        /// limit. For example, 5000 free, 1000 reserved, a 3000 limit and 2500 used give min(4000,
        /// 500) = 500. The result can be negative. Zero settings take part as given rather than
        /// being skipped.
        /// </summary>
        public static long CalculateUsableSpace(long storageLimitInBytes, long reservedDiskSpaceInBytes, long freeDiskSpace, long totalBytesInUse)
        {
            long freeSpaceAfterReservedDiskSpace = freeDiskSpace - reservedDiskSpaceInBytes;
            long freeSpaceInStorageLimit = storageLimitInBytes - totalBytesInUse;
            return Math.Min(freeSpaceAfterReservedDiskSpace, freeSpaceInStorageLimit);
        }
    }
}
