using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Compiler;
using nCrunch.TaskRunner;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TaskRunner.Ipc.Fast;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Core.ProcessManagement
{
    /// <summary>
    /// Starts a .NET Framework task runner launcher (nCrunch.TaskRunner&lt;version&gt;.&lt;x86|x64&gt;.exe)
    /// from the sandbox, or from the working directory when there is no sandbox, and connects to it
    /// over the fast IPC pipe named after the external process id.
    /// </summary>
    public class DefaultProcessLoader : IProcessLoader
    {
        private const int _connectionTimeoutInMilliseconds = 120000;

        private readonly DirectoryPath _sandbox;
        private readonly bool _isolatedSandbox;

        /// <summary>
        /// With isolatedSandbox the task runner's own files are expected in the sandbox as well, so
        /// the process runs there; otherwise only the launcher comes from the sandbox.
        /// </summary>
        public DefaultProcessLoader(DirectoryPath sandbox = null, bool isolatedSandbox = true)
        {
            _sandbox = sandbox;
            _isolatedSandbox = isolatedSandbox;
        }

        /// <summary>
        /// Null leaves the choice of debug engine to the debugger (the managed .NET Framework one).
        /// </summary>
        public virtual Guid? DebugEngine
        {
            get { return null; }
        }

        public virtual void PrepareProcessEnvironment(List<DynamicProxy> dynamicProxies, ProcessLoadParameters loadParameters, FilePath[] assembliesInEnvironment, IList<SnapshotComponent> componentsInEnvironment)
        {
            // A .NET Framework task runner loads the environment's assemblies from its application
            // domain base directory, so nothing has to be written beside it.
        }

        public virtual void PrepareLoadParameters(ProcessLoadParameters parameters)
        {
        }

        public virtual DirectoryPath GetProcessWorkingDirectory()
        {
            return _sandbox != null && _isolatedSandbox ? _sandbox : ServiceLocator.Get<IWorkingDirectory>().Value;
        }

        /// <summary>
        /// The launcher for the framework version and bitness: nCrunch.TaskRunner48.x64.exe for
        /// 4.8 on x64, NCrunch.TaskRunner40.x86.exe for 4.0, NCrunch.TaskRunner20.x86.exe for the
        /// 2.0 runtime (2.0 to 3.5). AnyCPU takes the bitness of this process.
        /// </summary>
        public virtual FilePath GetProcessExeFile(DotNetClassicFrameworkVersion frameworkVersion, EffectiveProcessorArchitecture processorArchitecture, string exeTitle)
        {
            var versionIdentifier = getTaskRunnerVersionIdentifier(frameworkVersion);
            var prefix = versionIdentifier == "40" || versionIdentifier == "20" ? "NCrunch" : "nCrunch";
            var directory = _sandbox ?? ServiceLocator.Get<IWorkingDirectory>().Value;

            // A process with a host exe of its own (the Rider engine host) is started from that exe.
            var hostExeFile = exeTitle == null ? null : directory.GetFile(exeTitle + ".exe");
            if (hostExeFile != null && hostExeFile.Exists())
                return hostExeFile;

            return directory.GetFile($"{prefix}.TaskRunner{versionIdentifier}.{getProcessorArchitecture(processorArchitecture)}.exe");
        }

        private static string getTaskRunnerVersionIdentifier(DotNetClassicFrameworkVersion frameworkVersion)
        {
            // "v4.7.2" gives 472; the 2.0 runtime serves 2.0 to 3.5.
            var versionString = FrameworkVersionResolver.GetFrameworkVersionAsString(frameworkVersion);
            if (versionString == null)
                throw new ArgumentException("There is no .NET Framework task runner for " + frameworkVersion, nameof(frameworkVersion));

            var digits = versionString.TrimStart('v').Replace(".", string.Empty);
            return digits.StartsWith("2") || digits.StartsWith("3") ? "20" : digits;
        }

        protected string getProcessorArchitecture(ProcessLoadParameters parameters)
        {
            return getProcessorArchitecture(parameters.ProcessorArchitecture ?? EffectiveProcessorArchitecture.AnyCpu);
        }

        private static string getProcessorArchitecture(EffectiveProcessorArchitecture processorArchitecture)
        {
            if (processorArchitecture == EffectiveProcessorArchitecture.x86)
                return "x86";
            if (processorArchitecture == EffectiveProcessorArchitecture.x64)
                return "x64";

            return IntPtr.Size == 8 ? "x64" : "x86";
        }

        /// <summary>
        /// The assembly holding the IPC target type, which the task runner loads into its domain.
        /// </summary>
        protected virtual FilePath GetTaskEnvironmentAssemblyFilePath(Type ipcTargetType, ProcessLoadParameters parameters)
        {
            return ipcTargetType.Assembly.GetLocationOnDisk(true);
        }

        protected virtual string GetArguments(ProcessLoadParameters parameters, int ownerProcessId, string callbackUri, string externalProcessId)
        {
            return GetDefaultArguments(parameters, ownerProcessId, callbackUri, externalProcessId);
        }

        /// <summary>
        /// In the order TaskRunnerProgram reads them: owner process id, callback uri, pipe name,
        /// task assembly, task component type, application domain base directory, string caching
        /// and, when there is one, the config file.
        /// </summary>
        protected string GetDefaultArguments(ProcessLoadParameters parameters, int ownerProcessId, string callbackUri, string externalProcessId)
        {
            var arguments = $"{ownerProcessId} \"{callbackUri}\" {externalProcessId} \"{GetTaskEnvironmentAssemblyFilePath(parameters.IpcTargetType, parameters).AbsolutePath}\" {parameters.IpcTargetType.FullName} \"{parameters.AppDomainBaseDirectory.AbsolutePath}\" {parameters.StringCachingAllowed}";

            if (parameters.ConfigFilePath != null)
                arguments += $" \"{parameters.ConfigFilePath.AbsolutePath}\"";

            return arguments;
        }

        /// <summary>
        /// Creates the process without starting it; the ExternalProcessManager starts it. A proxy
        /// process, when given, is started with the launcher as its first argument. Under Mono on
        /// Unix the launcher is run by mono.
        /// </summary>
        public virtual Process LoadProcess(ProcessLoadParameters parameters, int ownerProcessId, string callbackUri, string externalProcessId, bool redirectOutput)
        {
            var exeFile = GetProcessExeFile(parameters.FrameworkVersion ?? DotNetClassicFrameworkVersion.Framework_4_8, parameters.ProcessorArchitecture ?? EffectiveProcessorArchitecture.AnyCpu, parameters.ExeTitle);
            var fileName = exeFile.AbsolutePath;
            var arguments = GetArguments(parameters, ownerProcessId, callbackUri, externalProcessId);

            if (parameters.ProxyProcessFilePath != null)
            {
                arguments = $"\"{fileName}\" {arguments}";
                fileName = parameters.ProxyProcessFilePath.AbsolutePath;
            }

            if (Type.GetType("Mono.Runtime") != null && Path.DirectorySeparatorChar == '/' && fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                arguments = $"\"{fileName}\" {arguments}";
                fileName = "mono";
            }

            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = GetProcessWorkingDirectory().AbsolutePath,
                RedirectStandardOutput = redirectOutput,
                RedirectStandardError = redirectOutput
            };

            foreach (var environmentVariable in parameters.EnvironmentVariables)
                startInfo.EnvironmentVariables[environmentVariable.Key] = environmentVariable.Value;

            return new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        }

        public virtual IPipeClient CreatePipeClient(SerializationContract contract, bool stringCachingAllowed, string ipcName)
        {
            return new FastIpcClient(contract, stringCachingAllowed, ipcName);
        }

        /// <summary>
        /// Waits for the task runner to open its end of the pipe (giving up when the process exits
        /// first), then asks it for its process id and creates the remote IPC target.
        /// </summary>
        public virtual void ConnectToProcess(ExternalProcess process, ProcessLoadParameters parameters, Action<object> outOfBandMessageHandler)
        {
            var fastIpcClient = process.PipeClient as FastIpcClient;
            if (fastIpcClient != null)
            {
                using (var processExited = new ManualResetEvent(false))
                {
                    // The process may exit while the handler is being removed below.
                    EventHandler exitedHandler = (sender, e) =>
                    {
                        try
                        {
                            processExited.Set();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    };
                    process.LaunchedProcess.Exited += exitedHandler;
                    try
                    {
                        if (process.LaunchedProcess.HasExited)
                            processExited.Set();

                        fastIpcClient.Connect(_connectionTimeoutInMilliseconds, processExited);
                    }
                    catch (TimeoutException)
                    {
                        throw new ProcessLoadTimeoutException(process.ExternalProcessId);
                    }
                    catch (IpcConnectionClosedException)
                    {
                        throw new Exception($"Process {process.ExternalProcessId} exited before it connected to the engine (exit code {process.LaunchedProcess.ExitCode})");
                    }
                    finally
                    {
                        process.LaunchedProcess.Exited -= exitedHandler;
                    }
                }
            }

            var processIdQuery = process.PipeClient.CreateRemoteInstance<ProcessIdQuery>(GetTaskEnvironmentAssemblyFilePath(typeof(ProcessIdQuery), parameters), outOfBandMessageHandler);
            process.PhysicalProcessId = processIdQuery.GetProcessId();
            process.IdentifiedProcess = process.PhysicalProcessId == process.LaunchedProcess.Id ? process.LaunchedProcess : Process.GetProcessById(process.PhysicalProcessId);

            process.IpcTarget = process.PipeClient.CreateRemoteInstance(parameters.IpcTargetType, GetTaskEnvironmentAssemblyFilePath(parameters.IpcTargetType, parameters), outOfBandMessageHandler);
            process.ProcessLaunchWaitHandle?.Set();
        }

        public override string ToString()
        {
            return GetType().Name + (_sandbox != null ? " (" + _sandbox + ")" : string.Empty);
        }
    }
}
