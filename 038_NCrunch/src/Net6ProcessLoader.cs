/*
 * Chooses the task runner assembly file for a .NET 6 process. It starts from the on-disk file name
 * of the assembly that holds the IPC target type, taken as a file in the working directory. It
 * then either keeps that file or builds a runner name from it.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Processes;
using nCrunch.Common.Serialization;
using nCrunch.Compiler;
using nCrunch.Core.PlatformTypes.DotNetCore;
using nCrunch.Core.ProcessManagement;

public class Net6ProcessLoader : DotNetCoreProcessLoader
{
    protected override FilePath GetTaskEnvironmentAssemblyFilePath(Type ipcTargetType, ProcessLoadParameters parameters)
    {
        var execAssemblyFilename = ServiceLocator.Get<IWorkingDirectory>().Value.GetFile(ipcTargetType.Assembly.GetLocationOnDisk().GetFileName());
        // A name that already ends in ".TaskRunner" is used unchanged.
        if (execAssemblyFilename.GetExtensionlessFileName().EndsWith(string.Concat(".", "TaskRunner")))
            return execAssemblyFilename;

        // Names containing "Runner." get a framework- and architecture-specific suffix:
        // "A.Runner.B" becomes "A.Runner.B.v3.Net6.<id>_<arch>.TaskRunner". Other names only get
        // ".TaskRunner" added.
        var taskRunnerAssemblyName = execAssemblyFilename.GetExtensionlessFileName().Contains(string.Concat("Runner", ".")) ?
            execAssemblyFilename.GetExtensionlessFileName().Replace(string.Concat(".", "TaskRunner"), string.Empty) + ".v3.Net6." + _targetFrameworkVersion.GetTaskRunnerVersionIdentifier() + "_" + getProcessorArchitecture(parameters).ToString() + ".TaskRunner" :
            execAssemblyFilename.GetExtensionlessFileName().Replace(string.Concat(".", "TaskRunner"), string.Empty) + ".TaskRunner";

        // The result stays in the same directory and keeps the original file's extension.
        return execAssemblyFilename.Directory.GetFile(taskRunnerAssemblyName + System.IO.Path.GetExtension(execAssemblyFilename.GetFileName()));
    }
}
