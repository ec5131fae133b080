/*
 * Decides whether the registered IDotNetCoreSdkVersionSelector may add SDK resolver environment
 * variables to a process's load parameters.
 */
using nCrunch.Common;
using nCrunch.Compiler;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.BuildManagement
{
    public static class DotNetCoreSdkEnvironment
    {
        public static void ApplySdkOverride(ProcessLoadParameters parameters, IDEDescriptor ideDescriptor, DotNetCoreSdkVersion sdkVersion = null)
        {
            // IDEs older than VS16And19 get no override. If either SDK resolver variable is
            // already present, those values are left alone and the selector is never called.
            if (ideDescriptor.IdeVersion < VisualStudioVersion.VS16And19)
            {
                return;
            }

            if (parameters.EnvironmentVariables.ContainsKey("DOTNET_MSBUILD_SDK_RESOLVER_SDKS_DIR") || parameters.EnvironmentVariables.ContainsKey("DOTNET_MSBUILD_SDK_RESOLVER_SDKS_VER"))
            {
                // Explicit env variables have been set (e.g. by the IDE plugin running in VS2022).
                return;
            }

            ServiceLocator.Get<IDotNetCoreSdkVersionSelector>().OverrideDotNetCoreSdkForProcess(sdkVersion, parameters, ideDescriptor);
        }
    }
}
