/*
 * Holds the properties of one page, each serialised under the camel-case JSON name its attribute
 * gives, so a caller can read one part of a long list of exceptions.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// One page of the test exceptions whose stack traces pass through a source line.
    /// </summary>
    public class McpExceptionsCoveringLinePage
    {
        /// <summary>
        /// For example, a page starting at 20 that holds 20 exceptions is followed by one starting
        /// at 40.
        /// </summary>
        [JsonProperty("startIndex")]
        [McpToolResult("Zero-based index of the first exception returned in this page")]
        public int StartIndex { get; set; }

        [JsonProperty("maxCount")]
        [McpToolResult("Maximum number of exceptions requested for this page")]
        public int MaxCount { get; set; }

        [JsonProperty("totalCount")]
        [McpToolResult("Total number of exceptions available")]
        public int TotalCount { get; set; }

        /// <summary>
        /// With TotalCount 45, a page starting at 40 can hold at most 5 exceptions, whatever
        /// MaxCount is.
        /// </summary>
        [JsonProperty("exceptions")]
        [McpToolResult("Exceptions ordered by project and test name")]
        public McpExceptionCoveringLine[] Exceptions { get; set; }
    }
}
