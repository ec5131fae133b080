/*
 * Restores NuGet packages for one project through the .NET Core SDK service, passing the client's
 * custom environment variables. A failed result becomes a warning holding the result message, a
 * blank line and the trace output.
 */
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.PlatformTypes.DotNetCore;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.ComponentLoader
{
    public class AutoNugetRestoreMode : INugetRestoreMode
    {
        public WarningWithHintText? RestorePackages(FilePath projectFilePath, BuildEngineId buildEngineId, IDEDescriptor ideDescriptor)
        {
            Logger.LogLine(LogVerbosity.Detailed, "Auto restoring NuGet packages for '" + projectFilePath + "'");
            var buildResult = ServiceLocator.Get<IDotNetCoreSdk>().RestorePackages(projectFilePath, buildEngineId, ideDescriptor, ServiceLocator.Get<ClientSettings>().CustomEnvironmentVariables.Get());

            // The property pattern matches only a non-null result, so a null result, like a
            // successful one, returns null.
            if (buildResult is { Failed: true })
                return new WarningWithHintText(Warnings.DotnetRestoreTimedOut.Id,
                    buildResult.Message + "\r\n\r\n" +
                    buildResult.TraceOutput.ToStringWithNullTolerance(string.Empty));

            return null;
        }
    }
}
