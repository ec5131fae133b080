/*
 * Describes the build engine chosen in Rider by executable path and version, and treats it as a
 * dotnet engine when the path contains dotnet.exe.
 */
using nCrunch.Common.IO;
using System;

namespace nCrunch.Core.BuildManagement
{
    [Serializable]
    public class RiderAbstractedBuildEngine
    {
        public FilePath ExePath { get; set; }

        public uint MajorVersion { get; set; }

        public uint MinorVersion { get; set; }

        public bool IsDotnetBuildEngine
        {
            get
            {
                return ExePath.ToString().Contains(@"dotnet.exe");
            }
        }

        public DotNetSdkVersion DotNetVersion
        {
            get
            {
                if (!IsDotnetBuildEngine)
                    return null;

                // The SDK version comes from the name of the executable's folder, which must parse
                // as a dotted version or the constructor throws.
                var folderName = ExePath.Directory.GetName();
                return DotNetSdkVersion.Parse(folderName, ExePath.ToString());
            }
        }
    }
}
