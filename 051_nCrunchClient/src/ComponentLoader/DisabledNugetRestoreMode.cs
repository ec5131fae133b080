/*
 * Restore mode that restores nothing: it only logs, at detailed verbosity, that restore is
 * disabled for the project and returns null, so no warning is raised.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Client.ComponentLoader
{
    public class DisabledNugetRestoreMode : INugetRestoreMode
    {
        public WarningWithHintText? RestorePackages(FilePath projectFilePath, BuildEngineId buildEngineId, IDEDescriptor ideDescriptor)
        {
            Logger.LogLine(LogVerbosity.Detailed, "Not restoring NuGet packages for '" + projectFilePath + "' because package restore mode is disabled");
            return null;
        }
    }
}
