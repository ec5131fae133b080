/*
 * Pairs a file path with a content hash and serializes both as known types, path first and hash
 * second. The hash can be set only by the constructor or by Deserialize.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;

namespace nCrunch.Core.ProjectItems
{
    [Serializable]
    [RequiresTypeForSerialization(typeof(FilePath))]
    public class SnapshotMember : ISelfSerializable
    {
        public void Deserialize(DeserializationContext context)
        {
            // The read order and the flag arguments must match the SerializeKnownType calls in
            // Serialize.
            FilePath = context.Serializer.DeserializeKnownType<FilePath>(context, true, false);
            Hash = context.Serializer.DeserializeKnownType<Common.Hash>(context, false, false);
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<FilePath>(context, FilePath, true, false);
            context.Serializer.SerializeKnownType<Hash>(context, Hash, false, false);
        }

        public SnapshotMember(FilePath filePath, Hash hash)
        {
            FilePath = filePath;
            Hash = hash;
        }

        public Hash Hash { get; private set; }
        public FilePath FilePath { get; set; }
    }
}
