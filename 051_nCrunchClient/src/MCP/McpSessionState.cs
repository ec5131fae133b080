/*
 * Immutable record of a bound session: its generated id and the solution or project path it
 * targets.
 */
using nCrunch.Common.IO;

namespace nCrunch.Client.MCP
{
	public class McpSessionState
	{
		public McpSessionState(string sessionId, FilePath solutionOrProjectPath)
		{
			SessionId = sessionId;
			SolutionOrProjectPath = solutionOrProjectPath;
		}

		public string SessionId { get; private set; }

		public FilePath SolutionOrProjectPath { get; private set; }
	}
}
