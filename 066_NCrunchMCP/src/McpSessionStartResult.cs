/*
 * Carries the outcome of starting an engine session. Only the constructor sets the three
 * properties. The JsonProperty attributes fix their camelCase JSON names, and the McpToolResult
 * attributes describe each field.
 */
using Newtonsoft.Json;
using nCrunch.Client.MCP;

namespace NCrunch.MCP
{
	public class McpSessionStartResult
	{
		public McpSessionStartResult(string sessionId, bool engineStarted, int engineProcessId)
		{
			SessionId = sessionId;
			EngineStarted = engineStarted;
			EngineProcessId = engineProcessId;
		}

		[McpToolResult("NCrunch engine session ID assigned by the host.")]
		[JsonProperty("sessionId")]
		public string SessionId { get; private set; }

		[McpToolResult("Whether an NCrunch engine process was started for this session.")]
		[JsonProperty("engineStarted")]
		public bool EngineStarted { get; private set; }

		[McpToolResult("Operating system process ID of the NCrunch engine.")]
		[JsonProperty("engineProcessId")]
		public int EngineProcessId { get; private set; }
	}
}
