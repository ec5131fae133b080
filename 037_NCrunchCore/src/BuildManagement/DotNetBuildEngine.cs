/*
 * Describes a build engine backed by an MSBuild directory. It reports itself available only when
 * that directory exists and contains Microsoft.Build.dll.
 */
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.BuildManagement
{
    public class DotNetBuildEngine : IRegisteredBuildEngine
    {
        public DotNetBuildEngine(BuildSystemParameters parameters, DotNetCoreSdkVersion sdkVersion)
        {
            Parameters = parameters;
            SdkVersion = sdkVersion;
        }

        public DotNetCoreSdkVersion SdkVersion { get; }

        public BuildSystemParameters Parameters { get; private set; }

        private DirectoryPath getMSBuildInstallDir()
        {
            // Both checks are needed, since the directory can exist without the MSBuild assembly.
            // Failing either one returns null, which makes CheckIsAvailable false.
            if (Parameters.MSBuildDirectory.Exists() && Parameters.MSBuildDirectory.GetFile("Microsoft.Build.dll").Exists())
                return Parameters.MSBuildDirectory;

            return null;
        }

        public bool CheckIsAvailable()
        {
            return getMSBuildInstallDir() != null;
        }
    }
}
