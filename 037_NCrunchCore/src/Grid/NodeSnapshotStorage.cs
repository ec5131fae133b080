using System;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core.Grid
{
    /// <summary>
    /// A snapshot a grid node keeps on disk, so a client whose files match it need not upload them
    /// again (INodeSnapshotStore stores, retrieves and allocates them).
    /// </summary>
    [Serializable]
    public class StorableSnapshot
    {
        public StorableSnapshot(DirectoryPath directory)
        {
            Directory = directory;
        }

        /// <summary>
        /// Where the snapshot's files lie, each under its path on the client (see
        /// SnapshotRebaseMappingInfo).
        /// </summary>
        public DirectoryPath Directory { get; private set; }
    }

    /// <summary>
    /// One file of a client's snapshot, as the node's snapshot store compares it with what it holds.
    /// </summary>
    [Serializable]
    public class FileInSnapshot
    {
        public FileInSnapshot(FilePath filePathOnClient, Hash hash)
        {
            FilePathOnClient = filePathOnClient;
            Hash = hash;
        }

        public FilePath FilePathOnClient { get; private set; }

        public Hash Hash { get; private set; }
    }

    /// <summary>
    /// How the paths of a client's snapshot map onto the node's copy of it, made when the snapshot
    /// is aligned with the node and used again for each component aligned later.
    /// </summary>
    [Serializable]
    public class SnapshotRebaseMappingInfo
    {
        public SnapshotRebaseMappingInfo(StorableSnapshot storedSnapshot)
        {
            StoredSnapshot = storedSnapshot;
        }

        public StorableSnapshot StoredSnapshot { get; private set; }

        /// <summary>
        /// A client path lies in the stored snapshot's directory under its root's name and the
        /// rest of its path: C:\src\a.cs under C\src\a.cs, /home/me/a.cs under home/me/a.cs.
        /// Relative relations between the client's files hold on the node too.
        /// </summary>
        public FilePath GetPathOnNode(FilePath filePathOnClient)
        {
            var root = filePathOnClient.Root;
            var rootName = root.TrimEnd('\\', '/').Replace(":", "").TrimStart('\\', '/');
            var rest = filePathOnClient.AbsolutePath.Substring(root.Length);
            return StoredSnapshot.Directory.GetFile(rootName.Length == 0 ? rest : rootName + "\\" + rest);
        }
    }
}
