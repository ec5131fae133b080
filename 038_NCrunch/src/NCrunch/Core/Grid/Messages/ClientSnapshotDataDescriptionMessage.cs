/*
 * Serializable client message that maps each FilePath to a long size; the constructor stores the
 * caller's dictionary object itself, so later changes the caller makes to it show through.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.IO;

namespace nCrunch.Core.Grid.Messages
{
    [Serializable]
    public class ClientSnapshotDataDescriptionMessage : ClientMessage
    {
        public ClientSnapshotDataDescriptionMessage(Dictionary<FilePath, long> fileSizesByPath)
        {
            FileSizesByPath = fileSizesByPath;
        }

        public Dictionary<FilePath, long> FileSizesByPath { get; private set; }
    }
}
