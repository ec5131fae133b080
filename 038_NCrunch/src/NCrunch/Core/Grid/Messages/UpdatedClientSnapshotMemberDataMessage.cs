/*
 * Describes a changed client snapshot file through its client path, hash and snapshot version.
 * These three values form a small header that a binary serializer writes and reads with a fixed
 * contract. The file's contents are opened separately from disk through GetDataStreamForSending.
 * The byte-array constructor reverses GetSpecialisedData, so both must keep the same field order
 * and encoding.
 */
using System;
using System.IO;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Core.Grid.Connectivity;

namespace nCrunch.Core.Grid.Messages
{
    [Serializable]
    public class UpdatedClientSnapshotMemberDataMessage : ClientMessage, IClientFileDataMessage
    {
        private bool _isDiscarded;
        /// <summary>
        /// Lists the types found in the header; serializing and deserializing share it so both
        /// sides agree.
        /// </summary>
        private static readonly SerializationContract _serializationContract = new SerializationContract(typeof(FilePath), typeof(Hash), typeof(int));

        public FileDataMessageType MessageType => FileDataMessageType.UpdatedSnapshotMember;

        public UpdatedClientSnapshotMemberDataMessage(byte[] specialisedData)
        {
            // UTF-16 matches the writer in GetSpecialisedData; a different encoding would misread
            // string data.
            var reader = new BinaryReader(new MemoryStream(specialisedData), Encoding.Unicode);
            var serializer = new BinarySerializer(_serializationContract);

            // Order must match GetSpecialisedData: path, hash, then version.
            OriginalFilePathOnClient = serializer.Deserialize<FilePath>(reader);
            Hash = serializer.Deserialize<Hash>(reader);
            SnapshotVersion = serializer.Deserialize<int>(reader);
        }

        public UpdatedClientSnapshotMemberDataMessage(FilePath originalFilePathOnClient, int snapshotVersion, Hash hash)
        {
            OriginalFilePathOnClient = originalFilePathOnClient;
            Hash = hash;
            SnapshotVersion = snapshotVersion;
        }

        public Stream GetDataStreamForSending()
        {
            Stream dataStream;
            try
            {
                // FileShare.Read lets other readers open the file at the same time; the returned
                // stream is left open for the caller.
                dataStream = new FileStream(OriginalFilePathOnClient.ToString(), FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception ex)
            {
                // Any failure to open is logged and replaced by an empty stream, so the caller
                // gets zero bytes rather than an exception.
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
                dataStream = new MemoryStream();
            }
            return dataStream;
        }

        public byte[] GetSpecialisedData()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.Unicode))
            {
                var serializer = new BinarySerializer(_serializationContract);

                serializer.Serialize(writer, OriginalFilePathOnClient);
                serializer.Serialize(writer, Hash);
                serializer.Serialize(writer, SnapshotVersion);

                // ToArray returns only the written bytes, unlike GetBuffer.
                return stream.ToArray();
            }
        }

        public bool StoreInMemory => false;

        public bool IsDiscarded
        {
            get { return _isDiscarded; }
            set { _isDiscarded = value; }
        }

        public int SnapshotVersion { get; private set; }

        private void SetSnapshotVersion(int value)
        {
            SnapshotVersion = value;
        }

        public Hash Hash { get; private set; }

        private void SetHash(Hash value)
        {
            Hash = value;
        }

        public FilePath OriginalFilePathOnClient { get; private set; }

        private void SetOriginalFilePathOnClient(FilePath value)
        {
            OriginalFilePathOnClient = value;
        }
    }
}
