/*
 * Two serializable classes carry a file's text as a result, with Newtonsoft.Json mapping each
 * property to the camelCase key in its attribute and McpFileContent holding one McpFileContentLine
 * per returned line.
 */
using System;
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    [Serializable]
    public class McpFileContent
    {
        [JsonConstructor]
        public McpFileContent()
        {
        }

        [JsonProperty("totalLineCount")]
        [McpToolResult("Total number of lines in the file before the requested range is applied")]
        public int TotalLineCount { get; set; }

        [JsonProperty("lines")]
        [McpToolResult("Raw file text split into numbered lines in the requested range")]
        public McpFileContentLine[] Lines { get; set; }
    }

    [Serializable]
    public class McpFileContentLine
    {
        [JsonConstructor]
        public McpFileContentLine()
        {
        }

        [JsonProperty("lineNumber")]
        [McpToolResult("One-based line number in the file")]
        public int LineNumber { get; set; }

        [JsonProperty("lineText")]
        [McpToolResult("Raw text on this line, excluding the line ending")]
        public string LineText { get; set; }
    }
}
