/*
 * Points to a framework assembly file, optionally tied to one platform and to a version range. The
 * file-only constructor leaves both range ends null, and a null PlatformType means no platform was
 * specified.
 */
using System;
using nCrunch.Common.IO;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class TestFrameworkFileReference
    {
        private TestFrameworkFileReference() { }
      
        public TestFrameworkFileReference(FilePath filePath, AssemblyReferenceVersion versionRangeStart, AssemblyReferenceVersion versionRangeEnd, PlatformType? platformType = null)
        {
            VersionRangeStart = versionRangeStart;
            VersionRangeEnd = versionRangeEnd;
            FilePath = filePath;
            PlatformType = platformType;
        }

        public TestFrameworkFileReference(FilePath filePath, PlatformType? platformType = null)
        {
            FilePath = filePath;
            PlatformType = platformType;
        }

        public PlatformType? PlatformType { get; private set; }
        public FilePath FilePath { get; private set; }
        public AssemblyReferenceVersion VersionRangeStart { get; private set; }
        public AssemblyReferenceVersion VersionRangeEnd { get; private set; }
    }
}
