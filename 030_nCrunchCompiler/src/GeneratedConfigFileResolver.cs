/*
 * Writes a build configuration file once per process under the local application data folder, with
 * the Visual Studio install path filled in, and returns its path.
 */
using System;
using System.IO;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TestExecution;

namespace nCrunch.Compiler
{
    public class GeneratedConfigFileResolver : IBuildConfigFileResolver
    {
        private static FilePath configFilePath;

        public GeneratedConfigFileResolver(String configFileContent, IDEVersion vsVersion)
        {
            // The path is static, so only the first instance writes the file; later instances
            // reuse it whatever version they pass.
            if (configFilePath != null) return;
            var dir = new VsInstallationFinder().GetVSInstallPath(vsVersion);
            configFileContent = configFileContent.Replace("{MSBuildExtensions}", dir.AbsolutePath);
            configFilePath = DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.LocalApplicationData).GetFile("BuildServiceOverrideConfig_" + vsVersion + ".config", false);
            configFilePath.Directory.EnsureExists();
            try
            {
                configFilePath.WriteContent(configFileContent, null, false);
            }
            catch (IOException)
            {
                // A failed write is ignored if a file already exists there, which is then used.
                if (!configFilePath.Exists()) throw;
            }
        }

        public FilePath ResolveBuildConfigFile()
        {
            return configFilePath;
        }
    }
}
