/*
 * Names the metadata key under which Gallio test ids are stored.
 */
namespace nCrunch.Module.Gallio.Integration
{
    internal class GallioMetadataKeys
    {
        public const string TestId = "TestId";
    }
}
