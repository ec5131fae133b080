using System;
using System.Diagnostics;
using System.Threading;
using nCrunch.Client.MCP;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TaskRunner.Ipc;

namespace NCrunch.MCP
{
	/// <summary>
	/// One engine session held by the MCP host: the engine process it started (none when the engine
	/// is hosted by an IDE), the IPC connection to the engine's control endpoint and the job that
	/// ends the engine's processes. Each part can be released on its own and only once.
	/// </summary>
	public class ActiveSession
	{
		private readonly object _syncRoot = new object();
		private readonly object _toolCallSyncRoot = new object();
		private Process _engineProcess;
		private IPipeClient _ipcClient;
		private McpProcessJob _processJob;
		private bool _isStopping;
		private ProcessWaitHandle _exitWaitHandle;
		private RegisteredWaitHandle _exitWait;

		public ActiveSession(string sessionId, FilePath solutionFilePath, Process engineProcess, IPipeClient ipcClient, McpIpcEndpoint controlSurface, int engineProcessId, McpProcessJob processJob)
		{
			SessionId = sessionId;
			SolutionFilePath = solutionFilePath;
			_engineProcess = engineProcess;
			_ipcClient = ipcClient;
			ControlSurface = controlSurface;
			EngineProcessId = engineProcessId;
			_processJob = processJob;
		}

		public string SessionId { get; private set; }

		public FilePath SolutionFilePath { get; private set; }

		public McpIpcEndpoint ControlSurface { get; private set; }

		public int EngineProcessId { get; private set; }

		/// <summary>
		/// Taken around every remote call, so calls on the one IPC connection never interleave.
		/// </summary>
		public object ToolCallSyncRoot
		{
			get { return _toolCallSyncRoot; }
		}

		public Process EngineProcess
		{
			get
			{
				lock (_syncRoot)
					return _engineProcess;
			}
		}

		/// <summary>
		/// Asks the started process while the session still holds it, otherwise looks the engine up
		/// by its process ID (an IDE-hosted engine, or a process already released).
		/// </summary>
		public bool HasEngineExited
		{
			get
			{
				var process = EngineProcess;
				if (process != null)
					return process.HasExited;

				return EngineProcessId <= 0 || !ProcessHelper.CheckProcessExists(EngineProcessId);
			}
		}

		public bool IsStopping
		{
			get
			{
				lock (_syncRoot)
					return _isStopping;
			}
		}

		public bool TryBeginStopping()
		{
			lock (_syncRoot)
			{
				if (_isStopping)
					return false;

				_isStopping = true;
				return true;
			}
		}

		public void CancelStopping()
		{
			lock (_syncRoot)
				_isStopping = false;
		}

		/// <summary>
		/// Calls back once, on a pool thread, when the engine process ends. A second call replaces
		/// the first watch.
		/// </summary>
		public void WatchEngineExit(Action<ActiveSession> engineExited)
		{
			lock (_syncRoot)
			{
				stopWatchingEngineExit();
				_exitWaitHandle = new ProcessWaitHandle(EngineProcessId);
				_exitWait = ThreadPool.RegisterWaitForSingleObject(_exitWaitHandle, (state, timedOut) => engineExited(this), null, Timeout.Infinite, true);
			}
		}

		public void StopWatchingEngineExit()
		{
			lock (_syncRoot)
				stopWatchingEngineExit();
		}

		/// <summary>
		/// Hands the process over to the caller, who disposes it; the session no longer holds it.
		/// </summary>
		public Process DetachEngineProcess()
		{
			lock (_syncRoot)
			{
				var process = _engineProcess;
				_engineProcess = null;
				return process;
			}
		}

		public void DisposeIpcConnection()
		{
			IPipeClient ipcClient;
			lock (_syncRoot)
			{
				ipcClient = _ipcClient;
				_ipcClient = null;
			}

			if (ipcClient != null)
				ipcClient.Dispose();
		}

		public void DisposeProcessJob()
		{
			McpProcessJob processJob;
			lock (_syncRoot)
			{
				processJob = _processJob;
				_processJob = null;
			}

			if (processJob != null)
				processJob.Dispose();
		}

		private void stopWatchingEngineExit()
		{
			if (_exitWait != null)
			{
				_exitWait.Unregister(null);
				_exitWait = null;
			}

			if (_exitWaitHandle != null)
			{
				_exitWaitHandle.Dispose();
				_exitWaitHandle = null;
			}
		}
	}
}
