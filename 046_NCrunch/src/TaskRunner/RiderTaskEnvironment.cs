/*
 * Hosts one task inside the Rider engine process. It is set up with InitialiseAppDomain, then
 * given a task assembly by LoadTaskAssembly or SetPreloadedTaskAssembly, and then
 * WaitForInstructions opens the IPC server that drives the task. The third step reads the fields
 * written by the first two, so this order is required. The constructor hooks a lightweight
 * assembly resolver, and InitialiseAppDomain later replaces it with the custom resolution logic.
 */
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.TaskRunner;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TaskRunner.Ipc.Fast;

namespace NCrunch.TaskRunner
{
	public class RiderTaskEnvironment : MarshalByRefObject
	{
		private ProcessWatcher _watcher;
		private Assembly _taskAssembly;
		private string _taskComponentFullName;
		private string _externalProcessId;
		private IPipeServer _server;
		private bool _stringCachingAllowed;
		
		public RiderTaskEnvironment()
		{
			TaskEnvironmentLightweightAssemblyResolver.Hookup();
		}

		public void InitialiseAppDomain(int ownerProcessId, string callbackUri, string externalProcessId, string taskComponentFullName, bool stringCachingAllowed)
		{
			_stringCachingAllowed = stringCachingAllowed;
			_externalProcessId = externalProcessId;
            _taskComponentFullName = taskComponentFullName;

			Console.WriteLine("Initialising application domain");
            try
            {
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                // A negative owner id means no watcher is created; otherwise the watcher's
                // callback exits this process with code 0.
                if (ownerProcessId >= 0)
                {
                    _watcher = new ProcessWatcher(ownerProcessId,
                        () =>
                        {
                            Environment.Exit(0);
                        });
                }

                // Swaps the lightweight resolver hooked in the constructor for the full custom
                // resolution; any exception in this block is only written to the console, so setup
                // carries on.
                TaskEnvironmentLightweightAssemblyResolver.Unhook();
                CustomAssemblyResolver.ApplyCustomAssemblyResolutionLogic();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

		public void LoadTaskAssembly(string taskAssemblyPath)
		{
			Console.WriteLine("Loading task assembly: " + taskAssemblyPath);
			_taskAssembly = NCrunchAssembly.LoadFrom(taskAssemblyPath);
		}

		public void SetPreloadedTaskAssembly(Assembly taskAssembly)
		{
			_taskAssembly = taskAssembly;
		}

		public void WaitForInstructions()
		{
			var taskType = _taskAssembly.GetType(_taskComponentFullName);
            // The contract lists the controller, the process-id query and the task type found by
            // full name in the loaded assembly; the server uses the external process id and
            // caching flag stored earlier.
            var serializationContract = new SerializationContract(new[] { typeof(TaskEnvironmentController), typeof(ProcessIdQuery), taskType }, true, false);
            _server = new FastIpcServer(serializationContract, _externalProcessId, _stringCachingAllowed);
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Console.WriteLine("An exception was thrown in the Task Environment: " + e.ExceptionObject?.ToString());
		}
	}
}
