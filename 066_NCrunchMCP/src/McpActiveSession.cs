/*
 * Describes one running engine session as reported to MCP clients, serialized by Json.NET under
 * camelCase names; values are set only through the constructor.
 */
using Newtonsoft.Json;
using nCrunch.Client.MCP;

namespace NCrunch.MCP
{
	/// <summary>
	/// One entry of the GetActiveSessions tool result.
	/// </summary>
	public class McpActiveSession
	{
		/// <summary>
		/// Json.NET fills these parameters from the JSON properties whose names match, ignoring
		/// case.
		/// </summary>
		[JsonConstructor]
		public McpActiveSession(string sessionId, string solutionPath, int engineProcessId)
		{
			SessionId = sessionId;
			SolutionPath = solutionPath;
			EngineProcessId = engineProcessId;
		}

		[McpToolResult("NCrunch engine session ID assigned by the host.")]
		[JsonProperty("sessionId")]
		public string SessionId { get; private set; }

		[McpToolResult("Solution or project path loaded by the session.")]
		[JsonProperty("solutionPath")]
		public string SolutionPath { get; private set; }

		[McpToolResult("Operating system process ID of the NCrunch engine.")]
		[JsonProperty("engineProcessId")]
		public int EngineProcessId { get; private set; }
	}
}
