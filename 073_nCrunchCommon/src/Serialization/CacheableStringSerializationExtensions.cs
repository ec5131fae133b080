namespace nCrunch.Common.Serialization
{
    public static class CacheableStringSerializationExtensions
    {
        /// <summary>
        /// Writes a string that may be null. With cacheInstance set and a cache table in use, a
        /// string already written is sent as a reference to the earlier copy.
        /// </summary>
        public static void SerializeCacheableString(this BinarySerializer serializer, SerializationContext context, string value, bool cacheInstance)
        {
            serializer.SerializeKnownType<string>(context, value, cacheInstance, false);
        }

        public static string DeserializeCacheableString(this BinarySerializer serializer, DeserializationContext context, bool cacheInstance)
        {
            return serializer.DeserializeKnownType<string>(context, cacheInstance, false);
        }
    }
}
