/*
 * Supplies the root directory for runtime data inspection storage. An explicitly set override
 * takes precedence; otherwise the root is an "RdiMemory" subdirectory of the snapshot cache
 * directory.
 */
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiRootStorageDirectory
    {
        public RdiRootStorageDirectory(DirectoryPath overriddenValue = null)
        {
            OverriddenValue = overriddenValue;
        }

        public DirectoryPath GetStorageDirectory()
        {
            // ISnapshot is looked up on every call, not captured at construction.
            return OverriddenValue ??
                   ServiceLocator.Get<ISnapshot>().CacheStorageDirectoryPath.GetDirectory("RdiMemory");
        }

        public DirectoryPath OverriddenValue { get; set; }
    }
}
