/*
 * Reports the outcome of a server shutdown request to the MCP client as a Json.NET object with
 * camelCase names, set only through its constructor.
 */
using Newtonsoft.Json;
using nCrunch.Client.MCP;

namespace NCrunch.MCP
{
	/// <summary>
	/// Tool result for ShutdownServer: the sessions stopped on the way down and their engines.
	/// </summary>
	public class McpServerShutdownResult
	{
		/// <summary>
		/// Deserializing calls this constructor, matching each parameter to the same-named JSON
		/// property regardless of case; a missing engineProcessIds leaves the array null.
		/// </summary>
		[JsonConstructor]
		public McpServerShutdownResult(bool shutdownRequested, int stoppedSessions, int[] engineProcessIds)
		{
			ShutdownRequested = shutdownRequested;
			StoppedSessions = stoppedSessions;
			EngineProcessIds = engineProcessIds;
		}

		[McpToolResult("Whether the MCP server will exit after this response.")]
		[JsonProperty("shutdownRequested")]
		public bool ShutdownRequested { get; private set; }

		[McpToolResult("Number of NCrunch engine sessions stopped by this request.")]
		[JsonProperty("stoppedSessions")]
		public int StoppedSessions { get; private set; }

		[McpToolResult("Operating system process IDs of the NCrunch engines that were stopped.")]
		[JsonProperty("engineProcessIds")]
		public int[] EngineProcessIds { get; private set; }
	}
}
