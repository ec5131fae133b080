using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.BuildManagement
{
    /// <summary>
    /// Keeps client builds from picking up a preview SDK when the IDE itself is not a preview
    /// release.
    /// </summary>
    public class ClientDotNetCoreSdkVersionSelector : IDotNetCoreSdkVersionSelector
    {
        /// <summary>
        /// dotNetCoreSdkVersion is not used here. The choice depends only on the IDE and the SDKs
        /// installed on this machine.
        /// </summary>
        public void OverrideDotNetCoreSdkForProcess(DotNetCoreSdkVersion dotNetCoreSdkVersion, ProcessLoadParameters parameters, IDEDescriptor ideDescriptor)
        {
            if (ideDescriptor.IdeVersion < VisualStudioVersion.VS17To21)
            {
                // No need to inject our own selector, the extension will run a preconfigured external process
                return;
            }

            // VS2022 runs SDKs in-process. It selects the latest SDK installed on the client. This may be preview-mode which is undesirable.

            var clientVersions = DotNetCoreSdkDirectory.GetInstalledSdkDirectories();

            if (clientVersions == null || clientVersions.Count == 0)
                return;

            // Descending order makes First the latest install, and lets FirstOrDefault below find
            // the highest non-preview one.
            clientVersions = clientVersions.OrderByDescending(s => s).ToList();

            var latestClientVersion = clientVersions.First();

            if (!ideDescriptor.IsPreview && latestClientVersion.Version.IsPreviewSdk)
            {
                // The latest SDK is not the latest stable version, which is going to cause NCrunch to produce incorrect results in stable VS
                // Instead, we need to tell NCrunch to use the highest version that is not a preview SDK

                var bestSdk = clientVersions.FirstOrDefault(s => !s.Version.IsPreviewSdk);

                // When every installed SDK is a preview, nothing is overridden.
                if (bestSdk == null)
                    return;

                Logger.LogLine("Detected the latest installed Dotnet SDK as being a preview version, but we are not executing in a version of VS specified as using preview tools");
                Logger.LogLine("Overriding the SDK to use '" + bestSdk + "' instead of '" + latestClientVersion + "'");

                // Both variables are set together. DotNetCoreSdkEnvironment treats either one as
                // an explicit override.
                parameters.WithEnvironmentVariable("DOTNET_MSBUILD_SDK_RESOLVER_SDKS_DIR", (bestSdk.Path.GetDirectory("Sdks")).AbsolutePath);
                parameters.WithEnvironmentVariable("DOTNET_MSBUILD_SDK_RESOLVER_SDKS_VER", bestSdk.Version.VersionString);
            }
        }
    }
}
