/*
 * Carries the outcome of stopping a session. JsonConstructor makes Newtonsoft.Json deserialize it
 * through the constructor, matching JSON names to parameters, because the properties have private
 * setters.
 */
using Newtonsoft.Json;
using nCrunch.Client.MCP;

namespace NCrunch.MCP
{
	public class McpStopSessionResult
	{
		[JsonConstructor]
		public McpStopSessionResult(string sessionId, bool stopped, int engineProcessId)
		{
			SessionId = sessionId;
			Stopped = stopped;
			EngineProcessId = engineProcessId;
		}

		[McpToolResult("NCrunch engine session ID that was stopped.")]
		[JsonProperty("sessionId")]
		public string SessionId { get; private set; }

		[McpToolResult("Whether the session was stopped by this request.")]
		[JsonProperty("stopped")]
		public bool Stopped { get; private set; }

		[McpToolResult("Operating system process ID of the NCrunch engine that was stopped.")]
		[JsonProperty("engineProcessId")]
		public int EngineProcessId { get; private set; }
	}
}
