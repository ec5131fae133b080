/*
 * On a grid node, points the SDK resolver at the installed SDK closest to the version the client
 * requested. It does nothing when no version was requested, no SDK list is found, or no close
 * match exists.
 */
using System.Linq;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.ProcessManagement;
using nCrunch.Common;

namespace nCrunch.Core.BuildManagement
{
    public class GridNodeDotNetCoreSdkVersionSelector : IDotNetCoreSdkVersionSelector
    {
        public void OverrideDotNetCoreSdkForProcess(DotNetCoreSdkVersion dotNetCoreSdkVersion, ProcessLoadParameters parameters, IDEDescriptor ideDescriptor)
        {
            if (dotNetCoreSdkVersion == null)
                return;

            var installedSdkDirectories = DotNetCoreSdkDirectory.GetInstalledSdkDirectories();

            if (installedSdkDirectories == null)
                return;

            var closest = dotNetCoreSdkVersion.GetClosestMatchingSdkVersion(installedSdkDirectories.Select(s => s.Version).ToArray());

            if (closest != null)
            {
                Logger.LogLine("Requested SDK version is " + dotNetCoreSdkVersion + ".  Closest available version found on this system is " + closest);

                // Finds the installed directory whose version equals the chosen match. Its Sdks
                // subfolder and version string are then passed to the process through the two
                // resolver environment variables.
                var sdkRoot = installedSdkDirectories.First(s => s.Version == closest);

                parameters.WithEnvironmentVariable("DOTNET_MSBUILD_SDK_RESOLVER_SDKS_DIR", (sdkRoot.Path.GetDirectory("Sdks")).AbsolutePath);
                parameters.WithEnvironmentVariable("DOTNET_MSBUILD_SDK_RESOLVER_SDKS_VER", sdkRoot.Version.VersionString);
            }
        }
    }
}
