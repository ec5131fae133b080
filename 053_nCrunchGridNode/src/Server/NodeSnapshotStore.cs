using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core.Grid;
using nCrunch.Core.Hashing;
using nCrunch.Core.Settings;
using nCrunch.Core.WorkspaceManagement;

namespace nCrunch.GridNode
{
    /// <summary>
    /// Keeps the snapshots clients have replicated to this node, one directory each under the
    /// snapshot storage directory, so a client that comes back finds most of its files already
    /// there. A snapshot in use by a client is taken out of the store (allocated or retrieved)
    /// and put back with StoreSnapshot; only stored ones are reused, scavenged or removed when the
    /// data limit is passed, the least recently stored first.
    /// </summary>
    public class NodeSnapshotStore : INodeSnapshotStore
    {
        private const string _storedMarkerFileName = ".stored";
        private readonly object _lockHandle = new object();
        private readonly DirectoryPath _storageDirectory;
        private readonly HashSet<DirectoryPath> _snapshotsInUse = new HashSet<DirectoryPath>();

        public NodeSnapshotStore()
        {
            _storageDirectory = ServiceLocator.Get<GridNodeSettings>().SnapshotStorageDirectory.Get() ?? ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePath().GetDirectory("Snapshots");
            _storageDirectory.EnsureExists();
        }

        public StorableSnapshot AllocateStoredSnapshot()
        {
            lock (_lockHandle)
            {
                var directory = _storageDirectory.GetDirectory(Guid.NewGuid().ToString("N"));
                directory.EnsureExists();
                _snapshotsInUse.Add(directory);
                return new StorableSnapshot(directory);
            }
        }

        public void StoreSnapshot(StorableSnapshot snapshot)
        {
            lock (_lockHandle)
            {
                _snapshotsInUse.Remove(snapshot.Directory);
                snapshot.Directory.GetFile(_storedMarkerFileName).WriteContent(DateTime.UtcNow.Ticks.ToString());
            }

            EnsureSnapshotDataLimitIsEnforced();
        }

        /// <summary>
        /// Picks the stored snapshot that already holds the most of the given files unchanged.
        /// </summary>
        public StorableSnapshot TryRetrieveExistingSnapshot(IList<FileInSnapshot> filesInSnapshot, GridClientDescription clientAddress)
        {
            lock (_lockHandle)
            {
                StorableSnapshot bestMatch = null;
                var bestMatchingFileCount = 0;
                foreach (var storedSnapshot in getStoredSnapshots())
                {
                    var mapping = new SnapshotRebaseMappingInfo(storedSnapshot);
                    var matchingFileCount = filesInSnapshot.Count(f => f.Hash != null && fileMatches(mapping.GetPathOnNode(f.FilePathOnClient), f.Hash));
                    if (matchingFileCount > bestMatchingFileCount)
                    {
                        bestMatch = storedSnapshot;
                        bestMatchingFileCount = matchingFileCount;
                    }
                }

                if (bestMatch != null)
                {
                    Logger.LogLine("Reusing stored snapshot " + bestMatch.Directory + " for " + clientAddress + " (" + bestMatchingFileCount + " of " + filesInSnapshot.Count + " files unchanged)");
                    _snapshotsInUse.Add(bestMatch.Directory);
                    bestMatch.Directory.GetFile(_storedMarkerFileName).Delete();
                }

                return bestMatch;
            }
        }

        /// <summary>
        /// Copies a file with the same hash from the same place in another snapshot (in use or
        /// stored) to the given path of a snapshot on this node.
        /// </summary>
        public bool TryToScavengeFile(FilePath filePath, Hash hash)
        {
            var owningDirectory = _storageDirectory.GetDirectories().FirstOrDefault(filePath.IsContainedInDirectory);
            if (owningDirectory == null || hash == null)
                return false;

            var relativePath = filePath.MakeRelativeTo(owningDirectory);
            foreach (var otherDirectory in _storageDirectory.GetDirectories().Where(d => d != owningDirectory))
            {
                var candidate = otherDirectory.GetFile(relativePath);
                if (!fileMatches(candidate, hash))
                    continue;

                filePath.Directory.EnsureExists();
                candidate.CopyTo(filePath);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes stored snapshots, least recently stored first, until all snapshots together fit
        /// in the limit. Snapshots in use are counted but never removed.
        /// </summary>
        public void EnsureSnapshotDataLimitIsEnforced()
        {
            var limitInBytes = (long)ServiceLocator.Get<GridNodeSettings>().SnapshotDataLimitInMB.Get() * 1024 * 1024;
            lock (_lockHandle)
            {
                var sizesByDirectory = _storageDirectory.GetDirectories().ToDictionary(d => d, d => d.GetAllFiles().Sum(f => f.GetSize()));
                var totalSize = sizesByDirectory.Values.Sum();
                foreach (var storedSnapshot in getStoredSnapshots().OrderBy(getStoredTime))
                {
                    if (totalSize <= limitInBytes)
                        break;

                    Logger.LogLine("Removing stored snapshot " + storedSnapshot.Directory + " to keep within the snapshot data limit");
                    totalSize -= sizesByDirectory[storedSnapshot.Directory];
                    storedSnapshot.Directory.UnflagReadOnlyFiles();
                    storedSnapshot.Directory.Delete();
                    ServiceLocator.Get<IHashCache>().Delete(storedSnapshot.Directory);
                }
            }
        }

        private IEnumerable<StorableSnapshot> getStoredSnapshots()
        {
            return _storageDirectory.GetDirectories().Where(d => !_snapshotsInUse.Contains(d) && d.GetFile(_storedMarkerFileName).Exists()).Select(d => new StorableSnapshot(d)).ToList();
        }

        private static long getStoredTime(StorableSnapshot snapshot)
        {
            long ticks;
            return long.TryParse(snapshot.Directory.GetFile(_storedMarkerFileName).ReadContentAsString(), out ticks) ? ticks : 0;
        }

        private static bool fileMatches(FilePath file, Hash hash)
        {
            try
            {
                return file.Exists() && ServiceLocator.Get<IHashCache>().GetHashForFile(file) == hash;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
