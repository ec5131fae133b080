/*
 * Builds a JSON text by string interpolation and writes it as UTF-8 without a byte order mark. The
 * JSON turns concurrent GC off and server GC on, and lists probing paths in this order: the user's
 * .dotnet store path with |arch| and |tfm| left in as literal text, each component NuGet package
 * folder, and the SDK fallback folder for the given architecture.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.PlatformTypes.DotNetCore;
using System.Linq;
using System.Text;

namespace nCrunch.Core.PlatformTypes
{
    public class RuntimeConfigDevJson
    {
        private DirectoryPath[] _componentNugetPackageDirectories;

        public RuntimeConfigDevJson(DirectoryPath[] componentNugetPackageDirectories)
        {
            _componentNugetPackageDirectories = componentNugetPackageDirectories;
        }

        public void WriteToFile(FilePath filePath, EffectiveProcessorArchitecture processorArchitecture)
        {
            const string getGcFromCLR = "System.GC.Concurrent";
            const string getGcForServerOrWorkstation = "System.GC.Server";

            var legacyProbingExtension = DirectoryPath.FromAbsolutePath("%USERPROFILE%").AbsolutePath + "\\.dotnet\\store\\|arch|\\|tfm|";
            // Backslashes are doubled so Windows paths are valid inside JSON string literals.
            string buildPackageSource = legacyProbingExtension.Replace("\\", "\\\\");
            
            var fallbackFolder = ServiceLocator.Get<IDotNetCoreSdk>().GetFallbackFolderPath(processorArchitecture).AbsolutePath;

            // The joiner closes one JSON string and opens the next, so C:\a and C:\b become
            // "C:\\a", "C:\\b" inside the outer quotes.
            var escapedAdditionalProbingPaths = string.Join(
                "\", \"",
                _componentNugetPackageDirectories.Select(d => d.AbsolutePath.Replace("\\", "\\\\")));

            var nugetPackageCacheDir = fallbackFolder.Replace("\\", "\\\\");

            var configFileContent = $@"{{ ""runtimeOptions"": {{ ""configProperties"": {{ ""{getGcFromCLR}"": false, ""{getGcForServerOrWorkstation}"": true }}, ""additionalProbingPaths"": [ ""{buildPackageSource}"", ""{escapedAdditionalProbingPaths}"", ""{nugetPackageCacheDir}"" ] }}}}";

            filePath.WriteContent(configFileContent, new UTF8Encoding(false));
        }
    }
}
