/*
 * Stores a Hash with a last-write time, a size and an out-of-date flag, and writes and reads these
 * four values through ISelfSerializable in one fixed order.
 */
using nCrunch.Common;
using nCrunch.Common.Serialization;

namespace nCrunch.Core.Hashing
{
    [RequiresTypeForSerialization(typeof(Hash))]
    public class CachedHash : ISelfSerializable
    {
        public CachedHash(Hash hash, long lastWriteTime, long size)
        {
            Hash = hash;
            LastWriteTime = lastWriteTime;
            Size = size;
        }

        /// <summary>
        /// Reads the values in exactly the order Serialize writes them. Changing either method
        /// alone would misalign every value after the change.
        /// </summary>
        public void Deserialize(DeserializationContext context)
        {
            Hash = context.Serializer.DeserializeKnownType<Hash>(context, false, false);
            LastWriteTime = context.Reader.ReadInt64();
            Size = context.Reader.ReadInt64();
            IsOutOfDate = context.Reader.ReadBoolean();
        }

        public Hash Hash { get; private set; }
        public long LastWriteTime { get; private set; }
        public long Size { get; private set; }
        /// <summary>
        /// Volatile, so a value set on one thread is seen by other threads. The constructor leaves
        /// it false.
        /// </summary>
        public volatile bool IsOutOfDate;

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<Hash>(context, this.Hash, false, false);
            context.Writer.Write(LastWriteTime);
            context.Writer.Write(Size);
            context.Writer.Write(IsOutOfDate);
        }
    }
}
