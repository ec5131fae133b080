/*
 * Prepares and starts external processes. It sets up the environment from dynamic proxies, load
 * parameters, assemblies and components, then launches a System.Diagnostics.Process and connects
 * to it. It also creates IPC pipe clients for a serialization contract, resolves the exe file per
 * framework version, architecture and title, and gives the working directory.
 */
using System.Collections.Generic;
using System.Diagnostics;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Compiler;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Core.ProcessManagement
{
    public interface IProcessLoader
    {
        void PrepareProcessEnvironment(List<DynamicProxy> dynamicProxies, ProcessLoadParameters loadParameters, FilePath[] assembliesInEnvironment, IList<SnapshotComponent> componentsInEnvironment);
        /// <summary>
        /// Takes the owner process id, a callback URI, an external process id, and a flag for
        /// redirecting output.
        /// </summary>
        Process LoadProcess(ProcessLoadParameters parameters, int ownerProcessId, string callbackUri, string externalProcessId, bool redirectOutput);
        IPipeClient CreatePipeClient(SerializationContract contract, bool stringCachingAllowed, string ipcName);
        FilePath GetProcessExeFile(DotNetClassicFrameworkVersion frameworkVersion, EffectiveProcessorArchitecture processorArchitecture, string exeTitle);
        /// <summary>
        /// Out-of-band messages from the process are passed to the supplied Action&lt;object&gt;.
        /// </summary>
        void ConnectToProcess(ExternalProcess process, ProcessLoadParameters parameters, System.Action<object> outOfBandMessageHandler);
        System.Guid? DebugEngine { get; }
        void PrepareLoadParameters(ProcessLoadParameters parameters);
        DirectoryPath GetProcessWorkingDirectory();
    }
}
