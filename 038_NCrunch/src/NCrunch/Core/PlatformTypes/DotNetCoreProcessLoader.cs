/*
 * Starts the task runner process under the dotnet host instead of as its own executable. The host
 * comes from the .NET Core SDK service. The arguments begin with exec and a task runner dll whose
 * name carries the framework version identifier and processor architecture. The process runs in
 * the build output directory passed to the constructor. Before launch, the runtime folder for the
 * target version, or the highest one found, is appended to PATH.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;
using nCrunch.Compiler;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;
using nCrunch.TaskRunner;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TaskRunner.Ipc.Fast;

namespace nCrunch.Core.PlatformTypes
{
	public class DotNetCoreProcessLoader : DefaultProcessLoader
	{
		private DirectoryPath _workingDirectory;
		private DotNetCoreFrameworkVersion _targetFrameworkVersion;

		public DotNetCoreProcessLoader(DirectoryPath workingDirectory, DotNetCoreFrameworkVersion targetFrameworkVersion)
			: base(null)
		{
			_workingDirectory = workingDirectory;
			_targetFrameworkVersion = targetFrameworkVersion;
		}

		public override Guid? DebugEngine
		{
			get { return new Guid("{2E36F1D4-B23C-435D-AB41-18E608940038}"); }
		}

		protected override string GetArguments(ProcessLoadParameters parameters, int ownerProcessId, string callbackUri, string externalProcessId)
		{
			// With an assembly named X, version identifier V and architecture A, the file is
			// X.vV.A.dll in the working directory, and the base arguments follow its quoted path.
			var dll = _workingDirectory.GetFile(typeof(TaskEnvironmentController).Assembly.GetLocationOnDisk().GetExtensionlessFileName() + ".v" + _targetFrameworkVersion.GetTaskRunnerVersionIdentifier() + "." + getProcessorArchitecture(parameters) + ".dll");
			return "exec \"" + dll.AbsolutePath + "\" " + base.GetArguments(parameters, ownerProcessId, callbackUri, externalProcessId);
		}

		public override FilePath GetProcessExeFile(DotNetClassicFrameworkVersion frameworkVersion, ProcessorArchitecture processorArchitecture, string exeTitle)
		{
			var dotNetCoreSdk = ServiceLocator.Get<IDotNetCoreSdk>();
			// Ignores the framework version and architecture arguments, because every process
			// starts from the SDK's dotnet tool.
			return dotNetCoreSdk.GetToolPath();
		}

		protected override FilePath GetTaskEnvironmentAssemblyFilePath(Type ipcTargetType, ProcessLoadParameters parameters)
		{
			var currentAssembly = ServiceLocator.Get<IWorkingDirectory>().Value.GetFile(ipcTargetType.Assembly.GetLocationOnDisk().GetFileName());
			string assemblyName;

			// Only task runner assemblies have version- and architecture-specific copies. Any
			// other IPC target keeps its plain name with a .dll extension.
			if (currentAssembly.GetExtensionlessFileName().Contains("TaskRunner"))
				assemblyName = currentAssembly.GetExtensionlessFileName() + ".v" + _targetFrameworkVersion.GetTaskRunnerVersionIdentifier() + "." + getProcessorArchitecture(parameters) + ".dll";
			else
				assemblyName = currentAssembly.GetExtensionlessFileName() + ".dll";

			return currentAssembly.Directory.GetFile(assemblyName);
		}

		public override IPipeClient CreatePipeClient(SerializationContract contract, bool stringCachingAllowed)
		{
			return new FastIpcClient(contract, stringCachingAllowed);
		}

		protected override DirectoryPath GetProcessWorkingDirectory()
		{
			return _workingDirectory;
		}

		public override void PrepareLoadParameters(ProcessLoadParameters parameters)
		{
			if (ServiceLocator.Get<CoreSettings>().LogVerbosity.Get() == LogVerbosity.Minimal)
			{
				parameters.WithEnvironmentVariable("DOTNET_LOGGING", "None");
			}

			// Runtime folders sit under shared/Microsoft.NETCore.App beside the dotnet tool, one
			// folder per installed version.
			var dotnetPath = ServiceLocator.Get<IDotNetCoreSdk>().GetToolPath().Directory.GetDirectory("shared/Microsoft.NETCore.App");
			var targetRuntimeVersion = dotnetPath.GetDirectory(_targetFrameworkVersion.VersionString);

			// If the exact version folder is missing, the first folder in descending order is used
			// instead. If there are no folders at all, PATH is left unchanged.
			if (!targetRuntimeVersion.Exists())
			{
				var allTargetRuntimeVersions = dotnetPath.GetDirectories();
				targetRuntimeVersion = allTargetRuntimeVersions.OrderByDescending(x => x).FirstOrDefault();

				if (targetRuntimeVersion == null)
					return;
			}
			
			var path = System.Environment.GetEnvironmentVariable("PATH");
			// Appends the folder with a semicolon separator only when PATH exists and does not
			// already contain it, ignoring case, so repeated calls do not keep growing PATH.
			if (path != null && !path.ContainsCaseInsensitive(targetRuntimeVersion.AbsolutePath))
				parameters.WithEnvironmentVariable("PATH", path + ";" + targetRuntimeVersion.AbsolutePath);
		}
	}
}
