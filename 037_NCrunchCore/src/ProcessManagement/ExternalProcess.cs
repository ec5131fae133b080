using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using nCrunch.Common.IO;
using nCrunch.Compiler.Workspacing;
using nCrunch.Core.Grid;
using nCrunch.TaskRunner.Ipc;

namespace nCrunch.Core.ProcessManagement
{
    /// <summary>
    /// A task runner process started by the ExternalProcessManager, with the IPC pipe to it and the
    /// remote instance of its IPC target type. LaunchedProcess is the process that was started;
    /// IdentifiedProcess is the one that reported its id over the pipe (they differ when a proxy
    /// process starts the task runner).
    /// </summary>
    public class ExternalProcess
    {
        public string ExternalProcessId { get; set; }

        public Process LaunchedProcess { get; set; }

        public int PhysicalProcessId { get; set; }

        public Process IdentifiedProcess { get; set; }

        /// <summary>
        /// Set once the process is connected and its remote instance created.
        /// </summary>
        public ManualResetEvent ProcessLaunchWaitHandle { get; set; }

        public object IpcTarget { get; set; }

        public Type IpcTargetType { get; set; }

        public bool CanTerminate { get; set; }

        public IPipeClient PipeClient { get; set; }

        public DirectoryPath AppDomainBaseDirectory { get; set; }

        public IProcessLoader ProcessLoader { get; set; }

        public GridClientId Client { get; set; }

        public ProcessSignature Signature { get; set; }

        public Workspace[] LockedWorkspaces { get; set; }

        public bool TerminateOnExit { get; set; }

        public bool SelfTerminateOnComplete { get; set; }

        public DirectoryPath DirectoryToCleanUpOnTermination { get; set; }

        public long MemoryLimit { get; set; }

        public HashSet<string> Tags { get; set; }

        public FilePath ReferencedAssembliesStorageFile { get; set; }

        public ProcessOutputListener OutputListener { get; set; }

        /// <summary>
        /// Order in which the process entered the process pool.
        /// </summary>
        public int PoolId { get; set; }

        /// <summary>
        /// Receives the messages the process pushes outside of a call's reply.
        /// </summary>
        public Action<object> OutOfBandMessageHandler { get; set; }

        /// <summary>
        /// Kills the identified process and the launched one. Processes that have already exited
        /// are left alone.
        /// </summary>
        public void Terminate()
        {
            killIfRunning(IdentifiedProcess);
            if (LaunchedProcess != null && (IdentifiedProcess == null || LaunchedProcess.Id != IdentifiedProcess.Id))
                killIfRunning(LaunchedProcess);
        }

        private static void killIfRunning(Process process)
        {
            if (process == null)
                return;

            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException)
            {
                // The process was never started or has exited meanwhile.
            }
        }

        public override string ToString()
        {
            return ExternalProcessId;
        }
    }
}
