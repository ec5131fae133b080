/*
 * Keys for NUnit entries in test framework metadata; the Description key feeds the repository's
 * description lookup.
 */
namespace nCrunch.Module.NUnit.Integration
{
    public static class NUnitMetadataKeys
    {
        public const string UsesRuntimeIdentifier = "UsesRuntimeIdentifier";
        public const string NUnitId = "NUnitId";
        public const string NUnitIdChain = "NUnitIdChain";
        public const string Description = "NUnitDescription";
    }
}
