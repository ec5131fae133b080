using System;

namespace nCrunch.Core.Grid
{
    /// <summary>
    /// A snapshot a grid node keeps on disk, so a client whose files match it need not upload them
    /// again (INodeSnapshotStore stores, retrieves and allocates them).
    /// </summary>
    [Serializable]
    public class StorableSnapshot
    {
    }

    /// <summary>
    /// One file of a client's snapshot, as the node's snapshot store compares it with what it holds.
    /// </summary>
    [Serializable]
    public class FileInSnapshot
    {
    }

    /// <summary>
    /// How the paths of a client's snapshot map onto the node's copy of it, made when the snapshot
    /// is aligned with the node and used again for each component aligned later.
    /// </summary>
    [Serializable]
    public class SnapshotRebaseMappingInfo
    {
    }
}
