using System;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using nCrunch.Common;
using nCrunch.TaskRunner;
using System.Diagnostics;

namespace NCrunch.TaskRunner
{
	public class TaskRunnerProgram
	{
		private static TaskEnvironment _taskEnvironment;

		/// <summary>
		/// The resolver is hooked in the default domain before Initialise, so assembly resolution
		/// is in place while the task domain is created.
		/// </summary>
		public static void Main(string[] args)
		{
			TaskEnvironmentLightweightAssemblyResolver.Hookup();
			Initialise(args);
			WaitForInstructions(null);
		}

		/// <summary>
		/// Expected argument order: owner process id, callback uri, pipe name, task assembly path,
		/// task component type name, domain base directory, string caching flag, then an optional
		/// config file path. With fewer than five arguments no domain is created.
		/// </summary>
		public static void Initialise(string[] args)
		{
			try
			{
				if (args.Length < 5)
				{
					return;
				}

				string ownerProcessId = args[0];
				string callbackUri = args[1];
				string externalPipeName = args[2];
				string taskAssemblyPath = args[3];
				string taskComponentFullName = args[4];
				string appDomainBaseDirectory = args[5];
				string stringCachingAllowed = args[6];
				// Surrounding quotes are trimmed. When there is no eighth argument, the config
				// path is empty.
				string configFilePath = args.Length > 7 ? args[7].Trim('"') : String.Empty;

				// Set before the domain is created. Environment variables belong to the process,
				// so code in the task domain sees them too.
				Environment.SetEnvironmentVariable("NCrunch", "1");

				loadAppDomain( ownerProcessId, callbackUri, externalPipeName, taskAssemblyPath, taskComponentFullName, appDomainBaseDirectory, stringCachingAllowed, configFilePath);
			}
			catch (Exception exception)
			{
				Console.Write(exception.ToString());
			}
		}

        /// <summary>
		/// Returns exit code
		/// </summary>
		public static int WaitForInstructions(string notUsed)
		{
			try
			{
				_taskEnvironment.WaitForInstructions();
			}
			catch (Exception exception)
			{
				Console.Write(exception.ToString());
			}

			// The pipe messaging mechanism presents a bit of a mystery at this time, and sometimes allows background threads to maintain references
			// to objects even when a lot of legwork has been done to force the process to close.  To ensure the task runner does not
			// hang around after it has disconnected from the engine, we force kill it.  This guarantees termination after the engine
			// has finished with the process.
			Process.GetCurrentProcess().Kill();

			return 0;
		}

		private static void loadAppDomain(string ownerProcessId, string callbackUri, string externalProcessid, string taskAssemblyPath, string taskComponentFullName, string appDomainBaseDirectory, string stringCachingAllowed, string configFilePath)
		{
			var setup = new AppDomainSetup
			{
				ApplicationName = "nCrunch.TestRunner_" + externalProcessid,
				ApplicationBase = appDomainBaseDirectory,
				ConfigurationFile = configFilePath
			};

			// MyComputer zone evidence plus an unrestricted permission set make the new domain
			// fully trusted.
			var evidence = new Evidence();
			evidence.AddHost(new Zone(SecurityZone.MyComputer));
			evidence.AddHost(new Url(typeof(TaskEnvironment).Assembly.CodeBase));

			// The object is created inside the new domain and unwrapped to a proxy, so the calls
			// below run there.
			_taskEnvironment =
				(TaskEnvironment) AppDomain.CreateDomain("nCrunch.TestRunner.AppDomain_" + externalProcessid, evidence, setup, new PermissionSet(PermissionState.Unrestricted))
					.CreateInstanceFromAndUnwrap(typeof(TaskEnvironment).Assembly.GetLocationOnDisk(true).AbsolutePath, typeof(TaskEnvironment).FullName);
			// A malformed id or flag makes Parse throw, and Initialise's catch logs it.
			_taskEnvironment.InitialiseAppDomain(int.Parse(ownerProcessId), callbackUri, externalProcessid, taskComponentFullName, bool.Parse(stringCachingAllowed));
			_taskEnvironment.LoadTaskAssembly(taskAssemblyPath);
		}
	}
}
