/*
 * Binds this MCP process to at most one NCrunch session. It creates the session state with a fresh
 * GUID id, starts idle monitoring, and routes tool calls through that monitor.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Client.MCP
{
	public class McpSessionManager
	{
		private readonly McpSessionIdleMonitor _idleMonitor = new McpSessionIdleMonitor();
		private McpSessionState _currentSession;

		public McpSessionStartResult StartExternalAgentSession(FilePath solutionOrProjectPath, bool engineStarted)
		{
			// A second start throws instead of replacing the bound session.
			if (_currentSession != null)
			{
				throw new InvalidOperationException("This MCP process is already bound to an NCrunch session");
			}

			// Format "N" gives 32 hex digits without hyphens.
			_currentSession = new McpSessionState(Guid.NewGuid().ToString("N"), solutionOrProjectPath);
			_idleMonitor.Start();
			return new McpSessionStartResult(_currentSession.SessionId, engineStarted);
		}

		public T ExecuteToolCall<T>(Func<T> call)
		{
			return _idleMonitor.ExecuteToolCall(call);
		}

		public McpSessionState CurrentSession
		{
			get { return _currentSession; }
		}
	}
}
