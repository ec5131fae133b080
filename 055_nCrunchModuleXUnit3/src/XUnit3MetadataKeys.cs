/*
 * Defines two constant key strings for xUnit v3 test metadata.
 */
namespace nCrunch.Module.XUnit3
{
    public static class XUnit3MetadataKeys
    {
        public const string SerializedTest = "XUnit3Test";
        public const string UniqueId = "XUnit3UniqueId";
    }
}
