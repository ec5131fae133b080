/*
 * Runs inside the separate application domain and prepares it for a task. The constructor hooks a
 * lightweight assembly resolver. InitialiseAppDomain records settings, sets a ProcessWatcher on
 * the owner process whose callback calls Environment.Exit(0), and replaces that resolver with the
 * custom resolution logic. A task assembly is then set by LoadTaskAssembly or
 * SetPreloadedTaskAssembly. WaitForInstructions builds a contract from the controller, process-id
 * query and task component types, starts a FastIpcServer named by the external process id, and
 * hands control to TaskEnvironmentController.
 */
using System;
using nCrunch.TaskRunner;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TaskRunner.Ipc.Fast;
using nCrunch.Common;
using nCrunch.Common.Serialization;
using System.Reflection;

namespace NCrunch.TaskRunner
{
	/// <summary>
	/// MarshalByRefObject lets the creating domain call this object through a proxy while the work
	/// runs in this domain.
	/// </summary>
	public class TaskEnvironment : MarshalByRefObject
	{
		private ProcessWatcher _watcher;
		private Assembly _taskAssembly;
		private string _taskComponentFullName;
		private string _externalProcessId;
		private IPipeServer _server;
		private bool _stringCachingAllowed;

		public TaskEnvironment()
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

				// A negative owner id skips watching, so the process is not tied to any owner.
				if (ownerProcessId >= 0)
				{
					_watcher = new ProcessWatcher(ownerProcessId, delegate { Environment.Exit(0); });
				}

				TaskEnvironmentLightweightAssemblyResolver.Unhook();
				CustomAssemblyResolver.ApplyCustomAssemblyResolutionLogic();
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
		}

		public void LoadTaskAssembly(string taskAssemblyPath)
		{
			Console.WriteLine($"Loading task assembly: {taskAssemblyPath}");
			_taskAssembly = NCrunchAssembly.LoadFrom(taskAssemblyPath);
		}

		public void SetPreloadedTaskAssembly(Assembly taskAssembly)
		{
			_taskAssembly = taskAssembly;
		}

		public void WaitForInstructions()
		{
			// Needs a task assembly set first; with none, _taskAssembly is null and this throws.
			Type taskComponentType = _taskAssembly.GetType(_taskComponentFullName);

			var contract = new SerializationContract(new[]
			{
				typeof (TaskEnvironmentController),
				typeof (ProcessIdQuery),
				taskComponentType
			}, true, false);

			_server = new FastIpcServer(contract, _externalProcessId, _stringCachingAllowed);
			
			TaskEnvironmentController.WaitForInstructions();
		}

		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Console.WriteLine("An exception was thrown in the Task Environment: " + (e.ExceptionObject?.ToString()));
		}
	}
}
