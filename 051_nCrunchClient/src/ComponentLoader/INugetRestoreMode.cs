/*
 * Restores a project's NuGet packages for a given build engine and IDE, returning a warning with
 * hint text.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Client.ComponentLoader
{
    public interface INugetRestoreMode
    {
        WarningWithHintText RestorePackages(FilePath projectFilePath, BuildEngineId buildEngineId, IDEDescriptor ideDescriptor);
    }
}
