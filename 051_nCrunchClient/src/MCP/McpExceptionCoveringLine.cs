/*
 * Holds one exception for a JSON result: the test that threw it, its message and full text, its
 * parsed frames, and which of those frames lie on the requested line.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// An exception thrown by a test whose stack trace passes through the requested line.
    /// </summary>
    public class McpExceptionCoveringLine
    {
        [JsonProperty("test")]
        [McpToolResult("The test that threw the exception")]
        public McpTest Test { get; set; }

        [JsonProperty("message")]
        [McpToolResult("Exception message", IsNullable = true)]
        public string Message { get; set; }

        [JsonProperty("stackTrace")]
        [McpToolResult("Full exception text as reported by the test framework")]
        public string StackTrace { get; set; }

        [JsonProperty("frames")]
        [McpToolResult("Stack frames, innermost first")]
        public McpExceptionStackFrame[] Frames { get; set; }

        /// <summary>
        /// Each entry is a position in Frames, so the two arrays must be built together and in the
        /// same order; when only the second frame is on the line, this holds {1}.
        /// </summary>
        [JsonProperty("matchingFrameIndexes")]
        [McpToolResult("Zero-based indexes of the frames on the requested line")]
        public int[] MatchingFrameIndexes { get; set; }
    }
}
