/*
 * Pairs a file path with a hash and passes both through the serializer's known-type calls.
 * Deserialize must read the fields in the same order that Serialize writes them: path first, then
 * hash.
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
            FilePath = context.Serializer.DeserializeKnownType<FilePath>(context);
            // The hash is written without a type marker. Serialize and Deserialize must pass the
            // same includesTypeMarker value so they read and write the same bytes.
            Hash = context.Serializer.DeserializeKnownType<Hash>(context, includesTypeMarker: false);
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<FilePath>(context, FilePath);
            context.Serializer.SerializeKnownType<Hash>(context, Hash, includesTypeMarker: false);
        }

        public SnapshotMember(FilePath filePath, Hash hash)
        {
            FilePath = filePath;
            Hash = hash;
        }

        public FilePath FilePath { get; set; }
        public Hash Hash { get; private set; }
    }
}
