/*
 * Runs inside the engine host process and drives the engine's lifetime there. StartEngine
 * subscribes to system and solution events, initialises IDE and engine services, then queues UI
 * work that creates the tool windows. The solution loads only when the windows exist and Rider has
 * reported it fully loaded with a build engine id, whichever happens second. Shutdown is triggered
 * when the owner process ends or the IPC connection closes, and ends with the process killing
 * itself.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Compiler;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using nCrunch.RiderIntegration.Events;
using nCrunch.RiderIntegration.Scaling;
using nCrunch.Common;
using nCrunch.VSAddIn;

namespace nCrunch.RiderIntegration
{
	public class RiderRemoteBootstrap
	{
		protected IEventPreserializer _eventPump;
		/// <summary>
		/// Marked volatile so that a write by Shutdown is seen by engineDisabled, which runs on the
		/// main thread.
		/// </summary>
		private volatile bool _riderIsShuttingDown;
		private FilePath _solutionPath;
		private bool _windowsAreCreated;
		private bool _solutionIsLoaded;
		private BuildEngineId _buildEngineId;
		private bool _engineRunning;

		public virtual void StartEngine(FilePath solutionPath)
		{
			_solutionPath = solutionPath;
			EventRouter.SubscribeTo<SystemEnabledEvent>(
				e =>
				{
					_engineRunning = true;
					EventRouter.Publish(new RiderSystemEnabledEvent());
				},
				EventSubscriptionThread.MainThread);
			EventRouter.SubscribeTo<EngineDisabledEvent>(engineDisabled, EventSubscriptionThread.MainThread);
			EventRouter.SubscribeTo<RiderSolutionIsFullyLoaded>(riderIsDoneWithLoadingTheSolution, EventSubscriptionThread.MainThread);

			RiderServiceInitialiser.InitialiseServiceLocatorForIDE(true);
			RiderServiceInitialiser.InitialiseServiceLocatorForEngine(solutionPath, new RiderSupplementaryEngineInitialiser());

			applyCpuAffinity();

			QueuedActionHandler.QueueUIAction(() =>
			{
				ServiceLocator.Instance.AddInstance<IUIScaling>(new RiderUIScaling());
				RiderToolwindowLauncher.CreateWindows();
				ServiceLocator.Instance.AddInstance(new RiderToolwindowLauncher());
				ServiceLocator.Instance.AddInstance<IAutomationIntegratorShared>(new RiderAutomationIntegrator());

				_windowsAreCreated = true;
				// This covers the case where Rider's fully-loaded event arrived before the windows
				// existed; loading is then queued as core work.
				if (_buildEngineId != null)
					QueuedActionHandler.QueueCoreAction(loadSolution);
			});
		}

		private void applyCpuAffinity()
		{
			ServiceLocator.Get<ICpuCoreAffinitiser>().ApplyProcessorAffinityToAllThreads();
		}

		private void riderIsDoneWithLoadingTheSolution(RiderSolutionIsFullyLoaded e)
		{
			_buildEngineId = e.BuildEngineId;
			// If the windows do not exist yet, the stored id is picked up later by the UI action
			// in StartEngine.
			if (_windowsAreCreated)
				loadSolution();
		}

		private void loadSolution()
		{
			// Prevents a second load, since both StartEngine's UI action and the solution event
			// can reach this point.
			if (_solutionIsLoaded)
				return;

			_solutionIsLoaded = true;

			if (_buildEngineId != null)
				RiderSolutionExecutor.ExecuteUsingSolution(_solutionPath, _buildEngineId);
		}

		private void engineDisabled(EngineDisabledEvent obj)
		{
			// If the engine is disabled for any reason other than shutdown, the process stays
			// alive.
			if (!_riderIsShuttingDown)
				return;

			EventRouter.Publish(new ShuttingDownEvent());

			_solutionIsLoaded = false;

			// A separate thread waits until the core message queue is empty and then kills the
			// process, without blocking the main thread meanwhile.
			new Thread(() =>
			{
				ServiceLocator.Get<ICoreMessageDispatcher>().BlockUntilQueueIsEmpty();
				Logger.LogLine(LogVerbosity.Debug, "Engine process is self-terminating");
				Process.GetCurrentProcess().Kill();
			}).Start();
		}

		public virtual string GetRemoteEngineAssemblyVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		public virtual bool IsSolutionFullyLoaded()
		{
			return _solutionIsLoaded;
		}

		public virtual void SetOwnerProcessId(int ownerProcessId)
		{
			// Ties Shutdown to the owner process: the watcher calls it for that process id.
			ProcessWatcher.Watch(ownerProcessId, Shutdown);
		}

		protected virtual IEventPreserializer CreateEventPump(string ipcName)
		{
			return new SharedEventPump(ipcName, eventRouterIsLocalSource: true);
		}

		public virtual void StartEventPump(string ipcName)
		{
			ServiceLocator.Instance.AddType<IThreadFactory, ThreadFactory>();
			_eventPump = CreateEventPump(ipcName);

			ServiceLocator.Instance.AddInstance<IEventPreserializer>(new EventCloningPreserializer());

			EventRouter.SubscribeTo<HostingIpcConnectionClosedEvent>(@event => Shutdown(), EventSubscriptionThread.MainThread);
		}

		public virtual void Shutdown()
		{
			if (_riderIsShuttingDown)
				return;

			// If the engine never reported being enabled, the process is killed at once.
			// Otherwise, disabling the system triggers engineDisabled, which completes the
			// shutdown.
			if (!_engineRunning)
			{
				Process.GetCurrentProcess().Kill();
			}

			_riderIsShuttingDown = true;
			EventRouter.Publish(new SystemDisabledEvent(false));
		}
	}
}
