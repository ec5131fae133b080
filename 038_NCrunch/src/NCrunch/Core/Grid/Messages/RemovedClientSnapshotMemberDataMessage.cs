/*
 * Client message naming a snapshot member file to delete, together with the snapshot version that
 * the removal belongs to. Both values are fixed at construction and exposed read-only.
 */
using System;
using nCrunch.Common.IO;

namespace nCrunch.Core.Grid.Messages
{
    [Serializable]
    public class RemovedClientSnapshotMemberDataMessage : ClientMessage
    {
        private readonly FilePath _snapshotMemberToDelete;

        public RemovedClientSnapshotMemberDataMessage(FilePath snapshotMemberToDelete, int snapshotVersion)
        {
            _snapshotMemberToDelete = snapshotMemberToDelete;
            SetSnapshotVersion(snapshotVersion);
        }

        public FilePath SnapshotMemberToDelete => _snapshotMemberToDelete;

        public int SnapshotVersion { get; private set; }

        private void SetSnapshotVersion(int value)
        {
            SnapshotVersion = value;
        }

        public override string ToString()
        {
            // Formats as the type name, the path, "@" and the version.
            return $"{nameof(RemovedClientSnapshotMemberDataMessage)} {SnapshotMemberToDelete} @ {SnapshotVersion}";
        }
    }
}
