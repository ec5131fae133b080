/*
 * Reads and writes a small binary record of a snapshot's computer name, solution file path,
 * last-used time and size. WriteTo writes the two strings and then the two 64-bit values, and
 * TryLoadFrom reads them back in exactly that order, so a change on one side must be mirrored on
 * the other. TryLoadFrom returns null for a missing file, and logs and returns null for any read
 * error.
 */
using System;
using System.IO;
using nCrunch.Common;
using nCrunch.Common.Buffering;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class StoredRdiSnapshotMetadata
    {
        public StoredRdiSnapshotMetadata(
            string computerName, 
            FilePath clientSolutionFilePath,
            DateTime lastUsedUtc, 
            long sizeInBytes)
        {
            ComputerName = computerName;
            // Only the absolute path string is kept, and TryLoadFrom rebuilds a FilePath from it.
            ClientSolutionFilePath = clientSolutionFilePath.AbsolutePath;
            LastUsedUtc = lastUsedUtc;
            SizeInBytes = sizeInBytes;
        }

        public static StoredRdiSnapshotMetadata TryLoadFrom(FilePath metadataFile)
        {
            if (!metadataFile.Exists())
                return null;

            try
            {
                var data = metadataFile.ReadContentAsBinary(true);
                var bufferStream = new BufferStream(data);
                var reader = new BufferReader(bufferStream);
            
                string computerName = reader.ReadString();
                string clientSolutionFilePath = reader.ReadString();
                long lastUsedTicks = reader.ReadInt64();
                long sizeInBytes = reader.ReadInt64();

                // The time comes back from raw ticks, so the rebuilt DateTime has Kind Unspecified
                // even though the saved value was UTC.
                var result = new StoredRdiSnapshotMetadata(
                    computerName,
                    FilePath.FromAbsolutePath(clientSolutionFilePath),
                    new DateTime(lastUsedTicks),
                    sizeInBytes);

                return result;
            }
            catch (Exception e)
            {
                Logger.LogLine(LogVerbosity.Warning, "Snapshot metadata file at " + metadataFile + " is corrupt and cannot be loaded: " + e);
                return null;
            }
        }

        public void WriteTo(FilePath metadataFile)
        {
            var bufferStream = new BufferStream(512);
            var writer = new BufferWriter(bufferStream);

            writer.Write(ComputerName);
            writer.Write(ClientSolutionFilePath);
            writer.Write(LastUsedUtc.Ticks);
            writer.Write(SizeInBytes);

            // Rewinds to the start before the buffered bytes are copied to the file.
            bufferStream.Position = 0;

            // FileMode.Create truncates any existing file, and FileShare.None stops other handles
            // opening the file while the record is being written.
            using (var targetFileStream = metadataFile.OpenWithLockWait(FileMode.Create, FileAccess.Write, FileShare.None))
            {
                bufferStream.WriteTo(targetFileStream);
                targetFileStream.Flush();
            }
        }

        public string ComputerName { get; }
        public string ClientSolutionFilePath { get; }
        public DateTime LastUsedUtc { get; }
        public long SizeInBytes { get; }
    }
}
