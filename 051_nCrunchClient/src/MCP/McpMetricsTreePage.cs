/*
 * Returns one slice of the depth-first metrics node list, with the counts a client needs to ask
 * for the next slice.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// One page of metrics tree nodes.
    /// </summary>
    public class McpMetricsTreePage
    {
        /// <summary>
        /// StartIndex plus the length of Nodes is where the next page starts; once that reaches
        /// TotalCount, no nodes remain.
        /// </summary>
        [JsonProperty("startIndex")]
        [McpToolResult("Zero-based index of the first node returned in this page")]
        public int StartIndex { get; set; }

        [JsonProperty("maxCount")]
        [McpToolResult("Maximum number of nodes requested for this page")]
        public int MaxCount { get; set; }

        [JsonProperty("totalCount")]
        [McpToolResult("Total number of nodes available")]
        public int TotalCount { get; set; }

        [JsonProperty("nodes")]
        [McpToolResult("Metrics tree nodes in depth-first order")]
        public McpMetricsTreeNode[] Nodes { get; set; }
    }
}
