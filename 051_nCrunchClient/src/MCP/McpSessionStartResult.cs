/*
 * Immutable JSON result of starting a session: the generated session id and whether the engine was
 * started.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
	public class McpSessionStartResult
	{
		public McpSessionStartResult(string sessionId, bool engineStarted)
		{
			SessionId = sessionId;
			EngineStarted = engineStarted;
		}

		[JsonProperty("sessionId")]
		public string SessionId { get; private set; }

		[JsonProperty("engineStarted")]
		public bool EngineStarted { get; private set; }
	}
}
