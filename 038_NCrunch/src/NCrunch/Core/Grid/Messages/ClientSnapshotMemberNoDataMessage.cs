/*
 * Serializable client message naming one client-side file path and a snapshot version number, both
 * fixed at construction.
 */
using System;
using nCrunch.Common.IO;

namespace nCrunch.Core.Grid.Messages
{
    [Serializable]
    public class ClientSnapshotMemberNoDataMessage : ClientMessage
    {
        public ClientSnapshotMemberNoDataMessage(FilePath originalFilePathOnClient, int snapshotVersion)
        {
            SnapshotVersion = snapshotVersion;
            OriginalFilePathOnClient = originalFilePathOnClient;
        }

        public FilePath OriginalFilePathOnClient { get; private set; }
        public int SnapshotVersion { get; private set; }

        public override string ToString()
        {
            // A null path yields just the prefix, since the null-conditional call gives null and
            // concatenating null adds nothing.
            return "ClientSnapshotMemberNoDataMessage:" + OriginalFilePathOnClient?.ToString();
        }
    }
}
