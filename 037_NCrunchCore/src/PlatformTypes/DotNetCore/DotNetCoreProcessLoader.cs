/*
 * Launches the out-of-process task runner for .NET Core tests through the SDK's host tool. The
 * version- and architecture-specific runner library is passed as the first argument, and the
 * process runs in the component's build output directory. The loader also picks the assembly
 * loaded into the task environment and uses a fast IPC pipe client. Before launch it enables host
 * tracing at debug verbosity and adds the shared framework folder to PATH. The framework version
 * object supplies the "10" or "20" part of the runner library names.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;
using nCrunch.TaskRunner;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TaskRunner.Ipc.Fast;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public class DotNetCoreProcessLoader : DefaultProcessLoader
    {
        protected DirectoryPath _workingDirectory;
        protected DotNetCoreFrameworkVersion _targetFrameworkVersion;

        public DotNetCoreProcessLoader(DirectoryPath workingDirectory, DotNetCoreFrameworkVersion targetFrameworkVersion) : base(null, false)
        {
            _workingDirectory = workingDirectory;
            _targetFrameworkVersion = targetFrameworkVersion;
        }

        public override Guid? DebugEngine { get { return new Guid("2E36F1D4-B23C-435D-AB41-18E608940038"); } }

        protected override string GetArguments(ProcessLoadParameters parameters, int ownerProcessId, string callbackUri, string externalProcessId)
        {
            // The name is this process's task runner assembly name without ".Net6", then
            // ".DotNetCore.", the version identifier and the architecture. With version "6.0" and
            // an assembly named "X.TaskRunner.Net6", that gives
            // "X.TaskRunner.DotNetCore.20.<architecture>.dll" in the working directory.
            var ipcLibrary = _workingDirectory.GetFile($"{typeof(TaskEnvironmentController).Assembly.GetLocationOnDisk().GetExtensionlessFileName().Replace(".Net6", "")}.DotNetCore.{_targetFrameworkVersion.GetTaskRunnerVersionIdentifier()}.{getProcessorArchitecture(parameters)}.dll");
            return $"\"{ipcLibrary.AbsolutePath}\" {base.GetArguments(parameters, ownerProcessId, callbackUri, externalProcessId)}";
        }

        public override FilePath GetProcessExeFile(DotNetClassicFrameworkVersion frameworkVersion, EffectiveProcessorArchitecture processorArchitecture, string exeTitle)
        {
            return GetProcessExeFile(processorArchitecture);
        }

        public FilePath GetProcessExeFile(EffectiveProcessorArchitecture processorArchitecture)
        {
            return ServiceLocator.Get<IDotNetCoreSdk>().GetToolPath(processorArchitecture);
        }

        /// <summary>
        /// Looks in the shared working directory for a file with the IPC target assembly's name.
        /// Names containing the task-runner marker get the versioned, architecture-specific suffix;
        /// all others get just ".DotNetCore.dll".
        /// </summary>
        protected override FilePath GetTaskEnvironmentAssemblyFilePath(Type ipcTargetType, ProcessLoadParameters parameters)
        {
            var buildFileConfiguration = ServiceLocator.Get<IWorkingDirectory>().Value.GetFile(ipcTargetType.Assembly.GetLocationOnDisk().GetFileName()); 
            string assemblyName;
            if (buildFileConfiguration.GetExtensionlessFileName().Contains("Crunch.TaskRunner"))
                assemblyName = $"{buildFileConfiguration.GetExtensionlessFileName().Replace(".Net6", "")}.DotNetCore.{_targetFrameworkVersion.GetTaskRunnerVersionIdentifier()}.{getProcessorArchitecture(parameters)}.dll";
            else
                assemblyName = $"{buildFileConfiguration.GetExtensionlessFileName().Replace(".Net6", "")}.DotNetCore.dll";

            return buildFileConfiguration.Directory.GetFile(assemblyName);
        }

        public override IPipeClient CreatePipeClient(SerializationContract contract, bool stringCachingAllowed, string ipcName)
        {
            return new FastIpcClient(contract, stringCachingAllowed, ipcName);
        }

        public override DirectoryPath GetProcessWorkingDirectory()
        {
            return _workingDirectory;
        }

        public override void PrepareLoadParameters(ProcessLoadParameters parameters)
        {
            var settings = ServiceLocator.Get<CoreSettings>();

            // COREHOST_TRACE=1 makes the .NET host write its resolution trace, and it is set only
            // at debug log verbosity.
            if (settings.LogVerbosity.Get() == LogVerbosity.Debug)
                parameters.WithEnvironmentVariable("COREHOST_TRACE", "1");

            // The shared framework folder sits beside the host tool, and X64 is assumed when no
            // architecture was set.
            var coreAppDirectory = ServiceLocator.Get<IDotNetCoreSdk>().GetToolPath(parameters.ProcessorArchitecture ?? EffectiveProcessorArchitecture.X64).Directory.GetDirectory("shared\\Microsoft.NETCore.App");

            var requiredFrameworkDirectory = coreAppDirectory.GetDirectory(_targetFrameworkVersion.VersionString);
            if (!requiredFrameworkDirectory.Exists())
            {
                // Without an exact version folder, the first name in descending string order is
                // used. With no folders at all, PATH is left unchanged.
                requiredFrameworkDirectory = coreAppDirectory.GetDirectories().OrderByDescending(d => d.GetName()).FirstOrDefault();
                if (requiredFrameworkDirectory == null)
                    return;
            }

            var path = Environment.GetEnvironmentVariable("PATH");
            // The folder is appended only when PATH exists and does not already contain it,
            // ignoring case.
            if (path != null && !path.ContainsCaseInsensitive(requiredFrameworkDirectory.AbsolutePath))
                parameters.WithEnvironmentVariable("PATH", $"{path}{System.IO.Path.PathSeparator}{requiredFrameworkDirectory.AbsolutePath}");
        }
    }
}
