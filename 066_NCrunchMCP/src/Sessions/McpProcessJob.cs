using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace NCrunch.MCP
{
	/// <summary>
	/// Binds the engine processes the host started to the host: disposing the job ends every tracked
	/// process still running. The engine's own children (task runners, build hosts) watch the
	/// engine and end with it.
	/// </summary>
	public class McpProcessJob : IDisposable
	{
		private readonly object _syncRoot = new object();
		private readonly List<Process> _processes = new List<Process>();
		private bool _disposed;

		public void AddProcess(Process process)
		{
			lock (_syncRoot)
			{
				if (_disposed)
					throw new ObjectDisposedException(GetType().Name);

				_processes.Add(process);
			}
		}

		public void Dispose()
		{
			Process[] processes;
			lock (_syncRoot)
			{
				if (_disposed)
					return;

				_disposed = true;
				processes = _processes.ToArray();
				_processes.Clear();
			}

			foreach (var process in processes)
			{
				try
				{
					if (!process.HasExited)
						process.Kill();
				}
				catch (InvalidOperationException)
				{
					// Already exited, or already released by its owner.
				}
				catch (System.ComponentModel.Win32Exception)
				{
					// Exiting while being killed.
				}
			}
		}
	}
}
