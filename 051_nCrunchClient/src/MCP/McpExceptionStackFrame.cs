/*
 * Describes one stack frame as a JSON object; each JsonProperty string fixes the key written, so
 * renaming a C# property leaves the output unchanged, while changing the string changes it.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// One frame of an exception stack trace.
    /// </summary>
    public class McpExceptionStackFrame
    {
        /// <summary>
        /// IsNullable marks the message as possibly absent, unlike the member name.
        /// </summary>
        [JsonProperty("message")]
        [McpToolResult("Exception message of the frame", IsNullable = true)]
        public string Message { get; set; }

        [JsonProperty("filePath")]
        [McpToolResult("Absolute source file path, or null when unknown", IsNullable = true)]
        public string FilePath { get; set; }

        [JsonProperty("classMemberName")]
        [McpToolResult("Name of the class member")]
        public string ClassMemberName { get; set; }

        /// <summary>
        /// Line numbers start at 1, unlike the zero-based frame indexes of
        /// McpExceptionCoveringLine.
        /// </summary>
        [JsonProperty("lineNumber")]
        [McpToolResult("One-based source line number")]
        public int LineNumber { get; set; }

        [JsonProperty("level")]
        [McpToolResult("Stack level of the frame")]
        public int Level { get; set; }

        [JsonProperty("availableLevel")]
        [McpToolResult("Highest stack level recorded for the exception")]
        public int AvailableLevel { get; set; }

        [JsonProperty("isCoveringLine")]
        [McpToolResult("Whether the frame is on the requested line")]
        public bool IsCoveringLine { get; set; }
    }
}
