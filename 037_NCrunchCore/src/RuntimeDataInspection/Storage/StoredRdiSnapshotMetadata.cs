/*
 * Immutable record of a snapshot's metadata, with a binary file layout: computer name, absolute
 * solution path, last-used time as Int64 ticks, then size as Int64. TryLoadFrom reads the fields
 * in that order and returns null, logging the reason, when the file is missing or cannot be read.
 * WriteTo builds the bytes in memory, then writes them to a file opened to create or truncate with
 * no sharing.
 */
using nCrunch.Common.Buffering;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using System;
using System.IO;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class StoredRdiSnapshotMetadata
    {
        public StoredRdiSnapshotMetadata(string computerName, FilePath clientSolutionFilePath, DateTime lastUsedUtc, long sizeInBytes)
        {
            ComputerName = computerName;
            // Only the absolute path string is kept, and that string is what the file stores.
            ClientSolutionFilePath = clientSolutionFilePath.AbsolutePath;
            LastUsedUtc = lastUsedUtc;
            SizeInBytes = sizeInBytes;
        }

        public string ComputerName { get; }
        public string ClientSolutionFilePath { get; }

        public DateTime LastUsedUtc { get; }

        public long SizeInBytes { get; }

        public static StoredRdiSnapshotMetadata TryLoadFrom(FilePath metadataFile)
        {
            if (!metadataFile.Exists())
                return null;

            try
            {
                // The whole file is read into memory; a truncated or garbled file makes a read
                // throw, which the catch below handles.
                var metadataReader = new BufferReader(new BufferStream(metadataFile.ReadContentAsBinary(true)));

                return new StoredRdiSnapshotMetadata(
                    metadataReader.ReadString(),
                    FilePath.FromAbsolutePath(metadataReader.ReadString()),
                    new DateTime(metadataReader.ReadInt64()),
                    metadataReader.ReadInt64());
            }
            catch (Exception ex)
            {
                Logger.LogLine(LogVerbosity.Advanced, "Snapshot metadata file at " + metadataFile + " is corrupt and cannot be loaded: " + ex);
            }

            return null;
        }

        public void WriteTo(FilePath metadataFile)
        {
            var buffer = new BufferStream(512);
            var writer = new BufferWriter(buffer);

            writer.Write(ComputerName);
            writer.Write(ClientSolutionFilePath);
            writer.Write(LastUsedUtc.Ticks);
            writer.Write(SizeInBytes);

            // Rewound so the copy starts at the first written byte.
            buffer.Position = 0;
            // FileMode.Create replaces any existing file, and FileShare.None keeps others from
            // opening it during the write.
            using (var output = metadataFile.OpenWithLockWait(FileMode.Create, FileAccess.Write, FileShare.None, 3))
            {
                buffer.WriteTo(output);
                output.Flush();
            }
        }
    }
}
