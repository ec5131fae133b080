/*
 * Launches, pools, tracks and terminates the task processes that the engine talks to over IPC.
 * LoadExternalProcess builds a signature from the load parameters and first tries to reuse a live
 * pooled process with that signature. Otherwise it launches a new one through the parameters'
 * process loader, connects its pipe and records it in two maps, one keyed by the external id and
 * one by the OS process id. StopUsingProcess either terminates a process (over its memory limit,
 * or marked to self-terminate) or hands it back to the pool. Termination, OS exit events, launch
 * failures and the system-disabled event all end in removeExternalProcess, and every map access in
 * this class happens under _lockHandle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Serialization;
using nCrunch.Common.Threading;
using nCrunch.Compiler;
using nCrunch.Compiler.Workspacing;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.Core.WorkspaceManagement;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using nCrunch.Common;
using nCrunch.TaskRunner;
using nCrunch.TaskRunner.Ipc;
using Process = System.Diagnostics.Process;

namespace nCrunch.Core.ProcessManagement
{
    public class ExternalProcessManager : IExternalProcessManager
    {
        /// <summary>
        /// Callback pipe address passed to the loader for each process this manager launches; one
        /// per manager instance, made unique by a GUID with its dashes removed.
        /// </summary>
        private readonly string _serverPipeAddress = "nCrunch_" + Guid.NewGuid().ToString().Replace("-", String.Empty);
        /// <summary>
        /// Keyed by the dash-free GUID made in launchProcess; an entry is added before the OS
        /// process is started, so the failure path can still find and remove it.
        /// </summary>
        protected readonly IDictionary<string, ExternalProcess> _externalProcessesById = new Dictionary<string, ExternalProcess>();
        /// <summary>
        /// Same processes keyed by OS process id, filled after the start step so ProcessExited can
        /// find the entry from the sender's Id.
        /// </summary>
        protected readonly IDictionary<int, ExternalProcess> _externalProcessesByProcessId = new Dictionary<int, ExternalProcess>();
        protected readonly object _lockHandle = new object();

        public ExternalProcessManager()
        {
            // Disabling the system terminates only processes flagged TerminateOnExit; those loaded
            // with NoTerminationOnExit keep running.
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
        }

        protected virtual void systemDisabled(SystemDisabledEvent e)
        {
            TerminateAllProcesses();
        }

        public void TerminateAllProcesses()
        {
            lock (_lockHandle)
            {
                // Snapshot with ToArray because TerminateProcess removes entries from this
                // dictionary, which would break a live enumeration.
                foreach (ExternalProcess process in _externalProcessesById.Values.ToArray())
                {
                    if (process.TerminateOnExit)
                    {
                        // TerminateProcess takes _lockHandle again; Monitor locks are re-entrant
                        // on the same thread, so this does not block.
                        TerminateProcess(process);
                    }
                }
            }
        }

        public IList<int> GetActiveProcessIds()
        {
            lock (_lockHandle)
            {
                return _externalProcessesById.Select(p => p.Value.PhysicalProcessId).ToList();
            }
        }

        public void TerminateProcessesUsedByClient(GridClientId gridClientId)
        {
            lock (_lockHandle)
            {
                // Same snapshot as TerminateAllProcesses, but TerminateOnExit is not checked here:
                // every process owned by the client is terminated.
                foreach (ExternalProcess process in _externalProcessesById.Values.Where(p => p.Client == gridClientId).ToArray())
                {
                    TerminateProcess(process);
                }
            }
        }

        public ExternalProcess LoadExternalProcess(ProcessLoadParameters parameters, GridClientId client)
        {
            // With no architecture given, the bitness of this process decides: an 8-byte IntPtr
            // means a 64-bit process, so x64, otherwise x86.
            var processorArchitecture = parameters.ProcessorArchitecture ?? (IntPtr.Size == 8
                ? EffectiveProcessorArchitecture.x64
                : EffectiveProcessorArchitecture.x86);
            
            // Every value that affects how the process is launched is folded into the signature
            // the pool is queried with: IPC type, config file, architecture, client, loader type,
            // environment variables, and the optional framework, proxy and known assembly paths.
            var signature = parameters.ProcessSignature;
            signature
                .Include(parameters.IpcTargetType.FullName)
                .Include(parameters.ConfigFilePath)
                .Include(processorArchitecture)
                .Include(client)
                .Include(parameters.ProcessLoader.GetType());

            // Each variable is included as one string, e.g. key TEMP with value C:\t gives "TEMP =
            // C:\t".
            foreach (var environmentVariable in parameters.EnvironmentVariables)
                signature.Include(environmentVariable.Key + " = " + environmentVariable.Value);

            if (parameters.FrameworkVersion != null)
                signature.Include(parameters.FrameworkVersion.Value);

            if (parameters.ProxyProcessFilePath != null)
                signature.Include(parameters.ProxyProcessFilePath);

            parameters.KnownAssemblyFilePaths?.Do(f => signature.Include(f));

            IProcessPool processPool = ServiceLocator.Get<IProcessPool>();
            ExternalProcess process = null;
            // ProcessPoolType.None skips the pool, so the load always launches a fresh process.
            if (parameters.ProcessPoolType != ProcessPoolType.None) 
            {
                // Keep pulling until the pool returns null or a process whose OS process is still
                // running; dead ones are not returned to the pool, and checkProcessExists releases
                // their workspaces.
                do
                {
                    process = processPool.PullProcessFromPool(signature, parameters.ProcessPoolType);
                } while (process != null && !checkProcessExists(process));
            }

            if (process == null)
            {
                // Checked only before a fresh launch, never for a process taken from the pool.
                if (parameters.ProxyProcessFilePath != null && !parameters.ProxyProcessFilePath.Exists())
                    throw new Exception("Proxy process not found at '" + parameters.ProxyProcessFilePath + "'.  Ensure your mocking framework installation/configuration is correct.");

                // With logging off, launchProcess already redirects output, so one attempt is
                // made; otherwise a failure is retried once with redirection forced on so the
                // process output can be captured.
                if (ServiceLocator.Get<CoreSettings>().LogVerbosity.Get() == LogVerbosity.None)
                {
                    process = launchProcess(processorArchitecture, parameters, false);
                }
                else
                {
                    process = launchProcessWithRetry(processorArchitecture, parameters);
                }

                // These assignments run only for a new launch; a process taken from the pool is
                // returned without them being set again.
                process.Client = client;
                process.Signature = signature;
                process.LockedWorkspaces = parameters.WorkspacesLocked;
                process.TerminateOnExit = !parameters.NoTerminationOnExit;
                process.SelfTerminateOnComplete = parameters.SelfTerminateOnComplete;

                // Each locked workspace is registered as in use; TerminateProcess and
                // checkProcessExists make the matching unregister calls.
                if (process.LockedWorkspaces.Any())
                    process.LockedWorkspaces.Do(ServiceLocator.Get<IWorkspaceManager>().RegisterUsageOfWorkspace);

                process.DirectoryToCleanUpOnTermination = parameters.DirectoryToCleanUpOnTermination;
                process.MemoryLimit = parameters.MemoryLimit;
                process.Tags = parameters.Tags.ToHashSet();

                // The file is named after the OS process id, e.g. 1234.ReferencedAssemblies.txt;
                // with no IWorkspaceAllocator registered the property is set to null.
                ErrorHandler.DoWithErrorHandling(() => process.ReferencedAssembliesStorageFile = ServiceLocator.TryGet<IWorkspaceAllocator>()?.GetWorkspaceBasePathForThisProcess().GetFile($"{process.PhysicalProcessId}.ReferencedAssemblies.txt")); 
            }

            return process;
        }

        private static bool checkProcessExists(ExternalProcess externalProcess)
        {
            // Scans all running OS processes for the pooled process's id, so a process that exited
            // while pooled is reported as gone.
            var processExists = Process.GetProcesses().Any(process => process.Id == externalProcess.IdentifiedProcess.Id);
            if (!processExists)
            {
                externalProcess.LockedWorkspaces.Do(ServiceLocator.Get<IWorkspaceManager>().UnregisterUsageOfWorkspace);
            }

            return processExists;
        }

        public void StopUsingProcess(ExternalProcess process, ProcessPoolType processType)
        {
            lock (_lockHandle)
            {
                // A MemoryLimit of zero or less turns the check off.
                if (process.MemoryLimit > 0)
                {
                    // Refresh drops the cached process data so WorkingSet64 reflects current use,
                    // not the value from an earlier read.
                    process.LaunchedProcess.Refresh();
                    var workingSet = process.LaunchedProcess.WorkingSet64;
                    Logger.LogLine("Process {0} with system Id {1} has {2} bytes in use, checking against a configured memory limit of {3}", process.ExternalProcessId, process.LaunchedProcess.Id, workingSet, process.MemoryLimit);

                    // Example: a limit of 500,000,000 bytes and a working set of 600,000,000 bytes
                    // terminates the process instead of pooling it.
                    if (process.LaunchedProcess.WorkingSet64 > process.MemoryLimit)
                    {
                        Logger.LogLine("Process {0} has exceeded its memory limit and will be terminated", process.ExternalProcessId);
                        TerminateProcess(process);
                        return;
                    }
                }

                if (process.SelfTerminateOnComplete)
                {
                    Logger.LogLine("Process {0} has completed its task and is terminating", process.ExternalProcessId);
                    TerminateProcess(process);
                    return;
                }

                // Reached only by a process that passed the memory check and is not
                // self-terminating.
                ServiceLocator.Get<IProcessPool>().PutProcessInPool(process, processType);
            }
        }

        public void TerminateProcess(ExternalProcess process)
        {
            // Steps run in order: terminate, release workspaces, drop from both maps (disposing
            // the pipe), then delete the cleanup directory once the process has been told to stop.
            lock (_lockHandle)
            {
                // TryGet lets termination go on when no workspace manager is registered; the
                // workspaces are then left registered.
                var workspaceManager = ServiceLocator.TryGet<IWorkspaceManager>();

                process.Terminate();
                if (workspaceManager != null)
                    process.LockedWorkspaces.Do(workspaceManager.UnregisterUsageOfWorkspace);
                removeExternalProcess(process);

                if (process.DirectoryToCleanUpOnTermination != null && process.DirectoryToCleanUpOnTermination.Exists())
                {
                    try
                    {
                        // Deletion is retried for up to 15 seconds; if it still fails, the
                        // exception is logged below and the referenced-assemblies file is left in
                        // place, since that delete comes after.
                        tryDeleteFor15Seconds(process.DirectoryToCleanUpOnTermination);
                        process.ReferencedAssembliesStorageFile?.Delete();
                    }
                    catch (Exception ex)
                    {
                        ServiceLocator.Get<IErrorHandler>().LogError($"Unable to clean up process {process.ExternalProcessId} due to exception: {ex}");
                    }
                }
            }
        }

        private void tryDeleteFor15Seconds(DirectoryPath pathToDelete)
        {
            // Retries every 100 ms until the delete succeeds or 15 seconds have passed, roughly
            // 150 attempts at most; after the deadline the last exception is thrown to the caller.
            var cleanupTimeout = DateTime.UtcNow.AddSeconds(15);

            Exception thrownException;
            do
            {
                try
                {
                    pathToDelete.Delete(false, -1);
                }
                catch (Exception ex)
                {
                    thrownException = ex;
                    Thread.Sleep(100);
                    continue;
                }
                return;
            }
            while (DateTime.UtcNow < cleanupTimeout);

            if (thrownException != null)
                throw thrownException;
        }

        private ExternalProcess launchProcessWithRetry(EffectiveProcessorArchitecture processorArchitecture, ProcessLoadParameters parameters)
        {
            // Exactly one retry: the second attempt forces output redirection, and an exception
            // from it propagates to the caller.
            try
            {
                return launchProcess(processorArchitecture, parameters, false);
            }
            catch
            {
                return launchProcess(processorArchitecture, parameters, true);
            }
        }

        private ExternalProcess launchProcess(EffectiveProcessorArchitecture processorArchitecture, ProcessLoadParameters parameters, bool forceRedirectOutput)
        {
            // Runs before any parameter is read below.
            parameters.ProcessLoader.PrepareLoadParameters(parameters);

            var taskId = Guid.NewGuid();
            // The GUID without dashes, 32 hex characters, identifies the process to both the
            // loader and the pipe client.
            var externalProcessId = taskId.ToString().Replace("-", String.Empty);
            Process process = null;

            var redirectOutput = forceRedirectOutput || ServiceLocator.Get<CoreSettings>().LogVerbosity.Get() == LogVerbosity.None;

            PerfTracker.TryTrackActivity("Create .EXE process", () =>
            {
                // The current process id is passed only when MonitorOwningProcess is set;
                // otherwise -1 goes in its place.
                process = parameters.ProcessLoader.LoadProcess(
                    parameters,
                    parameters.MonitorOwningProcess ? Process.GetCurrentProcess().Id : -1,
                    _serverPipeAddress,
                    externalProcessId,
                    redirectOutput);
            });

            IPipeClient pipeClient = null;

            PerfTracker.TryTrackActivity("Initialise engine-side IPC pipe", () =>
            {
                // The contract admits TaskEnvironmentController, ProcessIdQuery and the caller's
                // IPC target type.
                pipeClient = parameters.ProcessLoader.CreatePipeClient(
                    new SerializationContract(
                        new[] { typeof(TaskEnvironmentController), typeof(ProcessIdQuery), parameters.IpcTargetType }, true, false),
                        parameters.StringCachingAllowed,
                    externalProcessId);
            });

            var externalProcess = new ExternalProcess
            {
                ExternalProcessId = externalProcessId,
                LaunchedProcess = process,
                ProcessLaunchWaitHandle = new ManualResetEvent(false),
                IpcTargetType = parameters.IpcTargetType,
                CanTerminate = parameters.MonitorOwningProcess,
                PipeClient = pipeClient,
                AppDomainBaseDirectory = parameters.AppDomainBaseDirectory,
                ProcessLoader = parameters.ProcessLoader
            };

            // Registered before start so every failure below can remove it, which also disposes
            // its pipe client.
            lock (_lockHandle)
                addExternalProcess(externalProcess);

            try
            {
                Logger.LogLine($"Starting external process '{process.StartInfo.FileName}' with arguments '{process.StartInfo.Arguments}'");

                // Subscribed before Start so the handler is in place for an exit that happens
                // right after starting.
                process.Exited += ProcessExited;

                lock (_lockHandle)
                {
                    if (!String.IsNullOrEmpty(process.StartInfo.FileName))
                    {
                        // Process.Start returns false when no new process was started, e.g. an
                        // existing one was reused; that case is rejected here.
                        if (!process.Start())
                            throw new Exception("Tried to reuse existing process - not allowed to");

                        if (process.HasExited)
                            throw new Exception("Process has exited immediately on start.  Code: " + process.ExitCode);
                    }

                    // Indexed under the same lock as the start: ProcessExited's queued lookup also
                    // takes _lockHandle, so an exit during start waits until this entry exists and
                    // then removes it.
                    _externalProcessesByProcessId[process.Id] = externalProcess;
                }

                // Priority and core affinity are set after start because they need a running
                // process.
                process.PriorityClass = parameters.Priority;

                PerfTracker.TryTrackActivity("Assign process affinity", () =>
                {
                    ServiceLocator.Get<ICpuCoreAffinitiser>().SetProcessCoreAffinity(process, AffinityTarget.Secondary);
                });

                Logger.LogLine($"Process ID '{process.Id}' initialised");

                // The listener exists only with redirected output; the failure path reads captured
                // text from it.
                if (redirectOutput)
                    externalProcess.OutputListener = new ProcessOutputListener(process);

                PerfTracker.TryTrackActivity("Connect to host process using IPC", () =>
                {
                    // Out-of-band messages go through OutOfBandMessageHandler to whatever handler
                    // is set on the ExternalProcess when each message arrives.
                    parameters.ProcessLoader.ConnectToProcess(externalProcess, parameters, (new OutOfBandMessageHandler(externalProcess)).HandleOutOfBandMessage);
                });
            }
            catch (Exception ex)
            {
                // The failure path gathers diagnostic text: captured output, then an
                // "ncruncherror" file searched in the app-domain base directory, the working
                // directory, the loader's working directory and lastly the folders of loaded
                // assemblies whose name contains TaskRunner.
                var processOutputText = string.Empty;
                if (redirectOutput && externalProcess.OutputListener != null)
                    processOutputText = externalProcess.OutputListener.GetProcessOutputText();

                // The error-file search runs only when an app-domain base directory was given.
                if (externalProcess.AppDomainBaseDirectory != null)
                {
                    var errorFile = getPotentialErrorFile(externalProcess.AppDomainBaseDirectory);

                    if (errorFile == null)
                        errorFile = getPotentialErrorFile(ServiceLocator.Get<IWorkingDirectory>().Value);

                    if (errorFile == null)
                        errorFile = getPotentialErrorFile(parameters.ProcessLoader.GetProcessWorkingDirectory());

                    if (errorFile == null)
                    {
                        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.FullName != null && assembly.FullName.Contains("TaskRunner")))
                        {
                            if (errorFile == null)
                                errorFile = getPotentialErrorFile(assembly.GetLocationOnDisk(true).Directory);

                            if (errorFile != null)
                                break;
                        }
                    }

                    if (errorFile != null)
                    {
                        var errorText = errorFile.ReadContentAsString(Encoding.UTF8);
                        ServiceLocator.Get<IErrorHandler>().LogError("Process " + externalProcess.ExternalProcessId + " encountered unexpected errors in its environment: \r\n" + errorText);
                        processOutputText = processOutputText + "\n" + errorText;
                        // Deleted after reading so a later load failure does not report the same
                        // file again.
                        errorFile.Delete();
                    }
                }

                // Removal here disposes the pipe client, so a failed launch leaves no map entry
                // behind.
                lock (_lockHandle)
                    removeExternalProcess(externalProcess);

                ServiceLocator.Get<IErrorHandler>().LogError(ex + "\r\n" + processOutputText);

                // Exception choice: collected text wraps the original in
                // ProcessLoadFailureException; otherwise, with redirection on, the raw streams are
                // read next; if they are empty too, the original is rethrown.
                if (processOutputText.Length > 0)
                {
                    // There was something output on StdOut/StdErr, so throw a more detailed exception.
                    throw new ProcessLoadFailureException(ex, processOutputText);
                }

                if (redirectOutput)
                {
                    var processHasErrorDetails = false;
                    string errors = null;
                    string output = null;

                    try
                    {
                        // Sometimes a process fails to start before anything is written to the standard
                        // error or standard output streams, so in that case try to read the two streams
                        // directly to see if anything was actually written.
                        errors = process.StandardError.ReadToEnd();
                        output = process.StandardOutput.ReadToEnd();
                        processHasErrorDetails = true;
                    }
                    catch (Exception errorReadingEx)
                    {
                        ServiceLocator.Get<IErrorHandler>().LogError("Couldn't capure log information from process " + externalProcess.ExternalProcessId + " exception was thrown: \r\n" + errorReadingEx);
                    }

                    if (processHasErrorDetails)
                    {
                        if (!String.IsNullOrEmpty(output) || !String.IsNullOrEmpty(errors))
                        {
                            Logger.LogLine("Got information for process load failure after process load");

                            string errorDetails = "Standard error: \r\n\r\n" +
                                errors + "\r\n\r\nStandard out:\r\n\r\n" +
                                output;

                            throw new ProcessLoadFailureException(ex, errorDetails);
                        }
                    }
                }

                // Bare throw keeps the original exception and its stack trace.
                throw;
            }

            Logger.LogLine($"Process '{externalProcess.ExternalProcessId}' with id {externalProcess.LaunchedProcess.Id} is connected and tethered");

            return externalProcess;
        }

        private void ProcessExited(object sender, EventArgs e)
        {
            var process = (Process)sender;
            // The OS id is read on the raising thread and captured for the queued work below.
            var processId = process.Id;
            Logger.LogLine($"Process with id {processId} has exited");

            // Exited is raised holding the Process's lock, which a thread terminating processes under
            // _lockHandle waits for in WaitForExit: the lock is taken on another thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (_lockHandle)
                {
                    // A process already removed by TerminateProcess or the failure path is not
                    // found, and nothing happens.
                    if (_externalProcessesByProcessId.ContainsKey(processId))
                    {
                        var externalProcess = _externalProcessesByProcessId[processId];
                        removeExternalProcess(externalProcess);
                    }
                }
            });
        }

        private FilePath getPotentialErrorFile(DirectoryPath workingDirectory)
        {
            // Returns the "ncruncherror" file in the directory, or null when it does not exist.
            var errorFile = workingDirectory.GetFile("ncruncherror");

            if (errorFile.Exists())
                return errorFile;

            return null;
        }

        private void addExternalProcess(ExternalProcess externalProcess)
        {
            Logger.LogLine($"Adding external process with Id '{externalProcess.ExternalProcessId}'");

            // Dictionary.Add throws on a duplicate key; a fresh GUID for each launch keeps the ids
            // distinct.
            _externalProcessesById.Add(externalProcess.ExternalProcessId, externalProcess);
        }

        private void removeExternalProcess(ExternalProcess externalProcess)
        {
            Logger.LogLine($"Removing external process with Id '{externalProcess.ExternalProcessId}'");

            // Disposal errors are swallowed so removal always finishes; nulling PipeClient makes a
            // second removal skip disposal.
            if (externalProcess.PipeClient != null)
            {
                try
                {
                    externalProcess.PipeClient.Dispose();
                }
                catch
                {
                }

                externalProcess.PipeClient = null;
            }

            _externalProcessesById.Remove(externalProcess.ExternalProcessId);

            // Searched by value because callers hold the ExternalProcess, not its OS id; ToList
            // lets the loop remove entries without enumerating the dictionary it changes.
            foreach (var processId in _externalProcessesByProcessId.Where(p => p.Value == externalProcess).Select(p => p.Key).ToList())
                _externalProcessesByProcessId.Remove(processId);
        }

        public IList<ExternalProcess> GetProcessesWithTag(string tag)
        {
            lock (_lockHandle)
                return _externalProcessesById.Values.Where(e => e.Tags.Contains(tag)).ToList();
        }
    }
}
