/*
 * Runs inside a separate application domain: it loads a task assembly there, publishes the task
 * component and itself as IPC remoting singletons, and reports their URIs back to the host.
 * InitialiseAppDomain must run before WaitForInstructions, because the latter reads the channel
 * name, process id, callback URI and loaded assembly that the former stores. WaitForInstructions
 * then blocks on the static ExitFlag until a remote caller invokes TerminateProcess.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Reflection;
using nCrunch.Common;
using Process=System.Diagnostics.Process;

namespace nCrunch.TaskRunner
{
    public interface ITaskEnvironment
    {
        void TerminateProcess();
    }

    public class TaskEnvironment : MarshalByRefObject, ITaskEnvironment
    {
        /// <summary>
        /// Static, so the separate singleton that remoting serves under "TaskEnvironment" sets the
        /// same event that WaitForInstructions waits on in this domain.
        /// </summary>
        public static ManualResetEvent ExitFlag = new ManualResetEvent( false );
        
        private NCrunch.TaskRunner.OwnerProcessWatcher m_OwnerProcessWatcher;
        private string m_MasterChannelName;
        private Assembly m_TaskAssembly;
        private string m_TaskComponentFullName;
        private string m_ProcessId;
        private string m_CallbackChannelUri;

        public void InitialiseAppDomain(int ownerProcessId, string masterChannelName, string callbackChannelUri, string processId, string taskAssemblyPath, string taskComponentFullName)
        {
            m_CallbackChannelUri = callbackChannelUri;
            m_ProcessId = processId;
            m_TaskComponentFullName = taskComponentFullName;
            m_MasterChannelName = masterChannelName;

            Console.WriteLine("Initialising domain");

            // Failures are only written to the console; if loading fails, m_TaskAssembly stays
            // null and the error resurfaces when the component is registered.
            try
            {
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

                // A negative owner id skips the watcher, so this process no longer exits when its
                // owner disappears.
                if (ownerProcessId >= 0)
                    m_OwnerProcessWatcher = new NCrunch.TaskRunner.OwnerProcessWatcher(ownerProcessId);

                Console.WriteLine("Loading plugin " + taskAssemblyPath);
                
                m_TaskAssembly = Assembly.LoadFrom( taskAssemblyPath );

                CustomAssemblyResolver.ApplyCustomAssemblyResolutionLogic();
            }
            catch ( Exception ex )
            {
                Console.WriteLine( ex );
            }
        }

        public void WaitForInstructions()
        {
            // For master channel "Master" and process id "7" the channel is "Master.7", giving
            // each runner sharing a master channel its own name.
            var environmentChannelName = string.Format("{0}.{1}", m_MasterChannelName, m_ProcessId);
            var channel = IpcChannelHelper.CreateServerChannel(environmentChannelName);
            ChannelServices.RegisterChannel(channel, false);

            // Both objects are served on the same channel under fixed names, so the two URIs
            // differ only in the last segment, "/ExternalProcess" versus "/TaskEnvironment".
            var taskRunnerUri = IpcChannelHelper.GetChannelBaseUri(channel) + "/" + RegisterTaskComponent( m_TaskAssembly, m_TaskComponentFullName);
            var taskEnvironmentUri = IpcChannelHelper.GetChannelBaseUri(channel) + "/" + RegisterTaskEnvironment();

            Console.WriteLine("Client channel activated");

            var physicalProcessId = Process.GetCurrentProcess().Id;
            // GetObject only builds a proxy; the host is first contacted by AcceptCallback, which
            // receives the runner id, both object URIs, the channel name and the OS process id.
            var handler = (IExternalProcessCallbackHandler) Activator.GetObject(typeof (IExternalProcessCallbackHandler), m_CallbackChannelUri);
            handler.AcceptCallback(m_ProcessId, taskRunnerUri, taskEnvironmentUri, environmentChannelName, physicalProcessId);

            Console.WriteLine("Callback to host queued");

            ExitFlag.WaitOne();
        }

        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Console.WriteLine("Unhandled exception: " + e.ExceptionObject);
        }

        private string RegisterTaskEnvironment()
        {
            // Remoting creates its own TaskEnvironment on first call, sharing only static state
            // such as ExitFlag with the instance that ran InitialiseAppDomain.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(TaskEnvironment), "TaskEnvironment", WellKnownObjectMode.Singleton);
            return "TaskEnvironment";
        }

        private string RegisterTaskComponent(Assembly assembly, string taskComponentFullName)
        {
            // The component type is looked up by full name in the loaded assembly and served under
            // the fixed URI "ExternalProcess".
            Type taskComponent = assembly.GetType(taskComponentFullName);

            RemotingConfiguration.RegisterWellKnownServiceType(taskComponent, "ExternalProcess", WellKnownObjectMode.Singleton);

            return "ExternalProcess";
        }

        public void TerminateProcess()
        {
            ExitFlag.Set();
        }
        
    }
}
