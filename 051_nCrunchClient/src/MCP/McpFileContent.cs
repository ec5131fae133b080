/*
 * Shapes for returning a file's text, whole or in a range, as JSON via Newtonsoft.Json: the outer
 * object holds the file's full line count and an array of entries, each pairing a one-based line
 * number with that line's text.
 */
using System;

namespace nCrunch.Client.MCP
{
    [Serializable]
    public class McpFileContent
    {
        [Newtonsoft.Json.JsonConstructor]
        public McpFileContent() { }

        [Newtonsoft.Json.JsonProperty("totalLineCount")]
        [McpToolResult("Total number of lines in the file before the requested range is applied")]
        public int TotalLineCount { get; set; }

        /// <summary>
        /// Nullable; TotalLineCount still counts the whole file, so it can exceed the number of
        /// entries returned here.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("lines")]
        [McpToolResult("Raw file text split into numbered lines in the requested range")]
        public McpFileContentLine[]? Lines { get; set; }
    }

    [Serializable]
    public class McpFileContentLine
    {
        [Newtonsoft.Json.JsonConstructor]
        public McpFileContentLine() { }

        [Newtonsoft.Json.JsonProperty("lineNumber")]
        [McpToolResult("One-based line number in the file")]
        public int LineNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("lineText")]
        [McpToolResult("Raw text on this line, excluding the line ending")]
        public string? LineText { get; set; }
    }
}
