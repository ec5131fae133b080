/*
 * Launches the engine in a separate host process and connects it to this one. It takes a fresh
 * sandbox, starts a below-normal-priority process whose IPC target is a RiderRemoteBootstrap,
 * locks the sandbox to that process too, and routes the process's exit to the caller's callback.
 * Events flow through a shared pump named after the external process id. This side starts the pump
 * as the non-local source and the engine starts it as the local one, before the engine learns its
 * owner and the solution to load.
 */
using System;
using System.Diagnostics;
using System.Text;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.Grid;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.RiderIntegration
{
	public static class RiderEngineBootstrap
	{
		/// <summary>
		/// A single static builder is shared by all launches, so every launch goes through the same
		/// cross-process mutex.
		/// </summary>
		private static readonly RiderEngineSandboxBuilder _sandboxBuilder = new RiderEngineSandboxBuilder();

		public static RiderRemoteBootstrap StartRemoteEngine(FilePath solutionPath, Action<string> logErrorDuringInitialisation, Action processHasTerminated)
		{
			var engineSandbox = _sandboxBuilder.GetEngineSandbox();
			try
			{
				var loadParameters = new ProcessLoadParameters(typeof(RiderRemoteBootstrap))
					.WithAppDomainBaseDirectory(engineSandbox)
					.WithProcessLoader(new DefaultProcessLoader(engineSandbox))
					.WithProcessPoolType(ProcessPoolType.SharedPool)
					.WithStringCachingAllowed(true)
					.WithNoMonitoringOfOwningProcess()
					.WithPriority(ProcessPriorityClass.BelowNormal)
					.WithExeHostTitle("nCrunch.Rider.EngineHost")
					.WithProcessorArchitecture(EffectiveProcessorArchitecture.AnyCpu);

				var externalProcess = ServiceLocator.Get<IExternalProcessManager>().LoadExternalProcess(loadParameters, GridClientId.Local);
				// This adds the engine's PID to a lock file that already lists this process. The
				// sandbox therefore counts as in use while either process lives.
				_sandboxBuilder.LockSandboxToProcess(engineSandbox, externalProcess.PhysicalProcessId);
				
				externalProcess.LaunchedProcess.Exited += (sender, args) =>
				{
					processHasTerminated();
				};

				var engine = (RiderRemoteBootstrap) externalProcess.IpcTarget;

				var currentProcess = Process.GetCurrentProcess();
				engine.SetOwnerProcessId(currentProcess.Id);
				
				var eventPumpName = $"{externalProcess.ExternalProcessId}_eventPump";
				SharedEventPump.Start(eventPumpName, eventRouterIsLocalSource: false);
				engine.StartEventPump(eventPumpName);
				engine.SetOwnerProcessId(currentProcess.Id);
				engine.StartEngine(solutionPath);
				
				// Errors the engine wrote during startup are reported even when startup appears to
				// succeed.
				checkSandboxForErrorFile(logErrorDuringInitialisation, engineSandbox);

				Logger.LogLine(LogVerbosity.Debug, $"Engine has been initialised in remote process with PID: {externalProcess.PhysicalProcessId} owned by PID: {currentProcess.Id}");

				return engine;
			}
			catch (Exception e)
			{
				// On any failure, the error file is still checked and the exception text is
				// reported. Null is returned, so callers must handle the case of no engine.
				checkSandboxForErrorFile(logErrorDuringInitialisation, engineSandbox);
				logErrorDuringInitialisation(e.ToString());
				return null;
			}
		}


		private static void checkSandboxForErrorFile(Action<string> logErrorDuringInitialisation, DirectoryPath sandbox)
		{
			var errorFile = sandbox.Directory.GetFile("ncruncherror");

			if (errorFile.Exists())
				logErrorDuringInitialisation(errorFile.ReadContentAsString(Encoding.UTF8));
		}
	}
}
