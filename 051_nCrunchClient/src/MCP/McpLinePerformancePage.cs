/*
 * JSON result for one page of line performance entries; it echoes the requested start and size
 * next to the total so a caller can tell whether more pages remain.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    [System.Serializable]
    public class McpLinePerformancePage
    {
        [JsonConstructor]
        public McpLinePerformancePage()
        {
        }

        [JsonProperty("startIndex")]
        [McpToolResult("Zero-based index of the first line performance entry returned in this page")]
        public int StartIndex { get; set; }

        /// <summary>
        /// Echoes the request, so this is a limit and not the number of entries in Lines.
        /// </summary>
        [JsonProperty("maxCount")]
        [McpToolResult("Maximum number of line performance entries requested for this page")]
        public int MaxCount { get; set; }

        [JsonProperty("totalCount")]
        [McpToolResult("Total number of line performance entries available for the supplied selector")]
        public int TotalCount { get; set; }

        [JsonProperty("lines")]
        [McpToolResult("Paged line performance entries ordered by maximum execution time descending")]
        public McpLinePerformanceLine[] Lines { get; set; }
    }
}
