/*
 * Keeps a persisted map from file path to a hash, along with the write time and size that hash was
 * computed for, so a file is rehashed only when it changes. The constructor loads the saved
 * entries and starts a background thread. That thread checks the entries against disk, marks stale
 * ones, adds unseen files under the watched directory, and then sets the initialisation event that
 * the lookups wait on. With a watched directory, staleness comes from IsOutOfDate flags set
 * through UpdateFileHash; without one, each lookup compares write time and size on disk. Shared
 * access to the dictionary is guarded by locking on the dictionary itself, and adding a hash
 * schedules a single delayed save.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;

namespace nCrunch.Core.Hashing
{
    public class HashCache : IHashCache, IDisposable
    {
        private readonly IDictionary<FilePath, CachedHash> _cachedHashesByFilePath;
        private readonly IHashCacheIOManager _ioManager;
        
        /// <summary>
        /// True while a save is scheduled, so further additions within that minute don't start more
        /// timers.
        /// </summary>
        private bool _timerIsActive;

        /// <summary>
        /// Stays unset until the background check finishes, so the public lookups never read a
        /// partly verified map.
        /// </summary>
        private readonly ManualResetEvent _initialisationEvent = new ManualResetEvent(false);
        /// <summary>
        /// Null when constructed without a directory; this selects between flag-driven and
        /// disk-comparing behaviour throughout the class.
        /// </summary>
        private readonly DirectoryPath _pathToWatch;
        private readonly IDirectoryWatcher _directoryWatcher;

        public HashCache() : this(null)
        {
        }

        public HashCache(DirectoryPath pathToWatch)
        {
            _pathToWatch = pathToWatch;
            _ioManager = ServiceLocator.Get<IHashCacheIOManager>();

            if (_pathToWatch != null)
            {
                _directoryWatcher = ServiceLocator.Get<IDirectoryWatcher>();
            }

            try
            {
                // A null result from the loader is treated as an empty cache.
                _cachedHashesByFilePath = _ioManager.LoadHashCacheEntries() ?? new Dictionary<FilePath, CachedHash>();
                Logger.LogLine("Successfully loaded file hash cache with {0} entries", _cachedHashesByFilePath.Count);

                // The verifier iterates this copy, so it can remove entries from the live
                // dictionary during its loop without breaking the enumeration.
                var loadedHashes = new Dictionary<FilePath, CachedHash>(_cachedHashesByFilePath);

                ServiceLocator.Get<IThreadFactory>().CreateThread(() => verifyCachedHashes(loadedHashes), "HashCacheVerifier");
            }
            catch (Exception ex)
            {
                Logger.LogLine(LogVerbosity.Warning, "Failed to load hash cache due to exception: " + ex);

                _cachedHashesByFilePath = new Dictionary<FilePath, CachedHash>();

                // When loading fails, verification is skipped but new files are still scanned and
                // the event is still set; false means a save happens only if files were added.
                ServiceLocator.Get<IThreadFactory>().CreateThread(() => hashNewFiles(false), "HashCacheVerifier");
            }
        }

        /// <summary>
        /// Drops entries whose files are gone and flags those whose write time or size differ. The
        /// copy holds the same CachedHash objects, so setting IsOutOfDate here also marks the live
        /// entry.
        /// </summary>
        private void verifyCachedHashes(IDictionary<FilePath, CachedHash> loadedHashes)
        {
            Logger.LogLine("Verifying loaded cache of {0} hashes", loadedHashes.Count);

            bool dirty = false;

            foreach (var item in loadedHashes)
            {
                var fileData = new DiskPathAttributeData(item.Key);

                if (!fileData.FileExists)
                {
                    dirty = true;

                    lock (_cachedHashesByFilePath)
                        _cachedHashesByFilePath.Remove(item.Key);

                    continue;
                }

                var cachedHash = item.Value;

                if (cachedHash.LastWriteTime != fileData.LastWriteTime || cachedHash.Size != fileData.Size)
                {
                    cachedHash.IsOutOfDate = true;
                    dirty = true;
                }
            }

            hashNewFiles(dirty);
        }

        private void hashNewFiles(bool dataHasChanged)
        {
            if (_pathToWatch != null)
            {
                _pathToWatch.EnsureExists();

                foreach (var file in _pathToWatch.GetAllFiles())
                {
                    lock (_cachedHashesByFilePath)
                    {
                        if (!_cachedHashesByFilePath.ContainsKey(file))
                        {
                            // A placeholder with no hash and zero time and size; its out-of-date
                            // flag makes GetHashForFile compute a real hash on the first request.
                            _cachedHashesByFilePath[file] = new CachedHash(null, 0, 0) {IsOutOfDate = true};
                            dataHasChanged = true;
                        }
                    }
                }
            }

            Logger.LogLine("Hash cache verification completed");

            // Set before watching starts and before saving, so waiting callers resume as soon as
            // the map is complete.
            _initialisationEvent.Set();

            if (_pathToWatch != null)
            {
                // Changes are only flagged by UpdateFileHash; the actual hashing waits until the
                // next lookup.
                _directoryWatcher.StartWatching(_pathToWatch, UpdateFileHash);
            }

            if (dataHasChanged)
            {
                lock(_cachedHashesByFilePath)
                    _ioManager.SaveHashCacheEntries(_cachedHashesByFilePath);
            }
        }

        /// <summary>
        /// Unknown files get a placeholder, so a newly created file is hashed on demand.
        /// </summary>
        public void UpdateFileHash(FilePath changedFile)
        {
            lock (_cachedHashesByFilePath)
            {
                var cachedHash = _cachedHashesByFilePath.TryGet(changedFile);

                if (cachedHash == null)
                {
                    _cachedHashesByFilePath[changedFile] = new CachedHash(null, 0, 0) { IsOutOfDate = true };
                    return;
                }

                cachedHash.IsOutOfDate = true;
            }
        }

        public virtual Hash GetHashForFile(FilePath file)
        {
            _initialisationEvent.WaitOne();

            CachedHash cachedHash;

            if (_pathToWatch != null)
            {
                lock (_cachedHashesByFilePath)
                    cachedHash = _cachedHashesByFilePath.TryGet(file);

                // In watched mode, a file without an entry is reported as absent and the disk is
                // not checked.
                if (cachedHash == null)
                    return null;

                if (cachedHash.IsOutOfDate == false)
                {
                    return cachedHash.Hash;
                }

                // Removed before rehashing, so a file that has vanished leaves no stale entry
                // behind.
                lock (_cachedHashesByFilePath)
                    _cachedHashesByFilePath.Remove(file);

                var fileData1 = new DiskPathAttributeData(file);

                if (!fileData1.FileExists)
                {
                    return null;
                }

                return addHashToCache(file, fileData1.LastWriteTime, fileData1.Size).Hash;
            }

            // In unwatched mode, the disk is read on every call.
            var fileData2 = new DiskPathAttributeData(file);
            if (!fileData2.FileExists)
            {
                return null;
            }

            var lastWriteTime = fileData2.LastWriteTime;
            var size = fileData2.Size;

            lock (_cachedHashesByFilePath)
                cachedHash = _cachedHashesByFilePath.TryGet(file);

            // For example, a cached size of 100 against 120 on disk forces a rehash, and the same
            // happens if the write times differ.
            if (cachedHash == null || cachedHash.LastWriteTime != lastWriteTime || cachedHash.Size != size)
            {
                cachedHash = addHashToCache(file, lastWriteTime, size);
            }

            return cachedHash.Hash;
        }

        public long? GetCachedSizeOfFile(FilePath file)
        {
            _initialisationEvent.WaitOne();

            CachedHash cachedHash;

            lock (_cachedHashesByFilePath)
                cachedHash = _cachedHashesByFilePath.TryGet(file);

            // Out-of-date entries report no size because their stored size may be stale;
            // placeholders hold 0.
            if (cachedHash == null || cachedHash.IsOutOfDate)
                return null;

            return cachedHash.Size;
        }

        public void Delete(FilePath file)
        {
            file.Delete(true);

            lock (_cachedHashesByFilePath)
                _cachedHashesByFilePath.Remove(file);
        }

        public void Delete(DirectoryPath directory)
        {
            // Each file goes through Delete so its cache entry is removed before the directory
            // itself is deleted.
            foreach (var file in directory.GetAllFiles())
                Delete(file);

            directory.Delete(recurseInside: true);
        }

        private CachedHash addHashToCache(FilePath file, long lastWriteTime, long size)
        {
            // The hash is computed outside the lock, so slow hashing doesn't block other callers.
            var cachedHash = new CachedHash(new Hash(file), lastWriteTime, size);

            lock (_cachedHashesByFilePath)
            {
                var existingHash = _cachedHashesByFilePath.TryGet(file);
                // If UpdateFileHash flagged the file while it was being hashed, for instance by
                // re-adding a placeholder after GetHashForFile removed the entry, the new entry
                // keeps the flag and is rehashed on the next lookup.
                if (_pathToWatch != null && existingHash != null && existingHash.IsOutOfDate)
                    cachedHash.IsOutOfDate = true;

                _cachedHashesByFilePath[file] = cachedHash;

                if (!_timerIsActive)
                {
                    _timerIsActive = true;
                    // A one-shot timer, so additions within the following minute are saved
                    // together.
                    ServiceLocator.Get<ITimerFactory>().InvokeTimedAction(TimeSpan.FromMinutes(1), saveHashCache, repeat: false);
                }
            }

            return cachedHash;
        }

        private void saveHashCache()
        {
            // Saving under the lock keeps the dictionary from changing while it is written.
            lock (_cachedHashesByFilePath)
            {
                try
                {
                    _ioManager.SaveHashCacheEntries(_cachedHashesByFilePath);
                    Logger.LogLine("Successfully saved {0} entries in the hash cache", _cachedHashesByFilePath.Count);
                }
                catch (Exception ex)
                {
                    // A failed save is only logged; the entries stay in memory and a later
                    // addition schedules another attempt.
                    Logger.LogLine("Failed to save the hash cache due to exception: " + ex);
                }
            }

            // Cleared only after the save, so the next addition schedules a new timer.
            _timerIsActive = false;
        }

        public void Dispose()
        {
        }
    }
}
