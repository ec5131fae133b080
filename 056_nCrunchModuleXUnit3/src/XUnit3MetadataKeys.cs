/*
 * String keys for a serialized xunit v3 test entry and its unique-id entry.
 */
namespace nCrunch.Module.XUnit3
{
    public static class XUnit3MetadataKeys
    {
        public const string SerializedTest = "XUnit3Test";
        public const string UniqueId = "XUnit3UniqueId";
    }
}
