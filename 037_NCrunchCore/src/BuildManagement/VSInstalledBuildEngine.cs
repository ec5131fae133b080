/*
 * Build engine tied to an installed IDE version, reporting whether it can be used. It counts as
 * available only when two things hold. The integration binary for its IDE version must be in the
 * working directory. The MSBuild Bin directory for its MSBuild version must exist under the IDE
 * installation.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.BuildManagement
{
    public class VSInstalledBuildEngine : IRegisteredBuildEngine
    {
        public VSInstalledBuildEngine(BuildSystemParameters parameters)
        {
            Parameters = parameters;
        }

        public BuildSystemParameters Parameters { get; private set; }

        /// <summary>
        /// Gets the installation path for the engine's IDE version and appends MSBuild, the
        /// MSBuildVersionString and Bin. It returns null when no installation is found or that
        /// directory does not exist.
        /// </summary>
        private DirectoryPath getMSBuildInstallDir()
        {
            var vsInstallationDirectory = ServiceLocator.Get<IVsInstallationFinder>().GetVSInstallPath(Parameters.BuildEngineId.IdeVersion.Value);
            if (vsInstallationDirectory == null)
            {
                return null;
            }

            var msBuildEngineDirectoryPath = DirectoryPath.FromAbsolutePath(vsInstallationDirectory + @"\MSBuild\" + Parameters.MSBuildVersionString + @"\Bin");
            if (!msBuildEngineDirectoryPath.Exists())
            {
                return null;
            }

            return msBuildEngineDirectoryPath;
        }

        public static bool NCrunchIntegrationBinaryIsAvailable(IDEVersion ideVersion)
        {
            if (ideVersion == IDEVersion.RIDER)
            {
                // Rider uses the same integration binary as VS2022
                ideVersion = IDEVersion.VS2022;
            }

            // The file name drops VS from the version's text, so if that text is VS2022, the file
            // looked for is nCrunch.VSIntegration2022.dll.
            var integrationBinaryFile = ServiceLocator.Get<IWorkingDirectory>().Value.GetFile("nCrunch.VSIntegration" + (ideVersion).ToString().Replace("VS", "") + ".dll", false);
            return integrationBinaryFile.Exists();
        }

        /// <summary>
        /// Short-circuits, so the installation is not probed when the integration binary is
        /// missing.
        /// </summary>
        public bool CheckIsAvailable()
        {
            return 
                NCrunchIntegrationBinaryIsAvailable(Parameters.BuildEngineId.IdeVersion.Value)
                && getMSBuildInstallDir() != null;
        }
    }
}
