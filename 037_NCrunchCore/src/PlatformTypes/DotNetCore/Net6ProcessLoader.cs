/*
 * Starts .NET 6 task processes through the dotnet host. The first argument is an
 * architecture-specific bootstrap dll in the working directory, followed by the base class's
 * default arguments. It also maps an IPC target type's assembly to the file the task process
 * should load, choosing by the assembly's name and by which candidate files exist.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public class Net6ProcessLoader : DotNetCoreProcessLoader
    {
        public Net6ProcessLoader(DirectoryPath workingDirectory, DotNetCoreFrameworkVersion targetFrameworkVersion)
            : base(workingDirectory, targetFrameworkVersion)
        {
        }

        protected override string GetArguments(ProcessLoadParameters parameters, int ownerProcessId, string callbackUri, string externalProcessId)
        {
            // If getProcessorArchitecture returned "x64", the bootstrap would be
            // nCrunch.TaskRunner.Net6.x64.dll.
            var bootstrapFileName = "nCrunch.TaskRunner.Net6." + getProcessorArchitecture(parameters) + ".dll";
            var bootstrapExecutablePath = _workingDirectory.GetFile(bootstrapFileName);

            return "\"" + bootstrapExecutablePath.AbsolutePath + "\" " + GetDefaultArguments(parameters, ownerProcessId, callbackUri, externalProcessId);
        }


        protected override FilePath GetTaskEnvironmentAssemblyFilePath(System.Type ipcTargetType, ProcessLoadParameters parameters)
        {
            var defaultLocationPath = ServiceLocator.Get<IWorkingDirectory>().Value.GetFile(ipcTargetType.Assembly.GetLocationOnDisk(throwIfNotExists: true).GetFileName());

            // Assemblies already named for .Net6, other than the task runner, are used as they are.
            if (defaultLocationPath.GetExtensionlessFileName().EndsWith(".Net6") && !defaultLocationPath.GetExtensionlessFileName().Contains("Crunch.TaskRunner"))
                return defaultLocationPath;

            // If this DLL contains some runtime aligned partial types (like nCrunch.TaskRunner.Net6)
            // then return the specific runtime-aligned DLL
            if (defaultLocationPath.GetExtensionlessFileName().Contains("Crunch.TaskRunner"))
            {
                // For example, nCrunch.TaskRunner.Net6 with version identifier V and architecture
                // A becomes nCrunch.TaskRunner.DotNetCore.V.A.dll. That file is returned without
                // checking that it exists.
                var runtimeCompatibleFrameworkFilename = defaultLocationPath.GetExtensionlessFileName().Replace(".Net6", "") + ".DotNetCore." + _targetFrameworkVersion.GetTaskRunnerVersionIdentifier() + "." + getProcessorArchitecture(parameters) + ".dll";
                return defaultLocationPath.Directory.GetFile(runtimeCompatibleFrameworkFilename);
            }

            // Other assemblies try a runtime-neutral X.DotNetCore.dll first, then X.Net6.dll, and
            // throw with the second path if neither exists.
            var runtimeNeutralFrameworkFilename = defaultLocationPath.GetExtensionlessFileName().Replace(".Net6", "") + ".DotNetCore.dll";
            var runtimeNeutralPath = defaultLocationPath.Directory.GetFile(runtimeNeutralFrameworkFilename);
            if (runtimeNeutralPath.Exists())
                return runtimeNeutralPath;

            var win64FrameworkFilename = defaultLocationPath.GetExtensionlessFileName().Replace(".Net6", "") + ".Net6.dll";
            var runtimeWin64Path = defaultLocationPath.Directory.GetFile(win64FrameworkFilename);
            if (runtimeWin64Path.Exists())
                return runtimeWin64Path;

            throw new System.Exception("Can't find net6 aligned task assembly: " + runtimeWin64Path);
        }
    }
}
