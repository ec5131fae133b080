/*
 * Serialization and deserialization contexts that add the cache storage directory to the base
 * contexts, so types being serialized or deserialized can reach it. ClientModelPersister builds
 * both with the primary serializer when it writes, verifies and loads the primary cache file.
 */
using nCrunch.Common.Buffering;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.Model.Persistence
{
    public class ModelPersistenceSerializationContext : SerializationContext
    {
        public ModelPersistenceSerializationContext(BinarySerializer serializer, BufferWriter writer, DirectoryPath storageDir)
            : base(serializer, writer, true)
        {
            StorageDir = storageDir;
        }

        public DirectoryPath StorageDir { get; private set; }
    }

    public class ModelPersistenceDeserializationContext : DeserializationContext
    {
        public ModelPersistenceDeserializationContext(BinarySerializer serializer, BufferReader reader, DirectoryPath storageDir)
            : base(serializer, reader)
        {
            StorageDir = storageDir;
        }

        public DirectoryPath StorageDir { get; private set; }
    }
}
