/*
 * Serialized to the MCP client as one entry in a recorded frame's lines, and points onward to
 * deeper frames through SubFrames.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// One executed source line of a recorded frame, with its values and nested frames.
    /// </summary>
    public class McpRdiLine
    {
        /// <summary>
        /// Zero can stand for unknown because real line numbers start at one.
        /// </summary>
        [JsonProperty("lineNumber")]
        [McpToolResult("One-based source line number; 0 when unknown")]
        public int LineNumber { get; set; }

        [JsonProperty("nextLineNumber")]
        [McpToolResult("One-based line executed next; 0 when unknown")]
        public int NextLineNumber { get; set; }

        [JsonProperty("executionTimeMilliseconds")]
        [McpToolResult("Time spent on the line")]
        public uint ExecutionTimeMilliseconds { get; set; }

        [JsonProperty("dataPointValues")]
        [McpToolResult("Values recorded on the line")]
        public McpRdiDataPointValue[] DataPointValues { get; set; }

        /// <summary>
        /// Each entry's ScopeFrameId is how a client steps into the calls or loop iterations that
        /// began on this line.
        /// </summary>
        [JsonProperty("subFrames")]
        [McpToolResult("Loop groups and calls starting on the line")]
        public McpRdiSubFrame[] SubFrames { get; set; }
    }
}
