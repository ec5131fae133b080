/*
 * Returns one slice of the tests covering a source line, plus counts a client can use to keep
 * paging and to see how much the test filter removed.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// One page of the tests covering a source line.
    /// </summary>
    public class McpTestsCoveringLinePage
    {
        [JsonProperty("startIndex")]
        [McpToolResult("Zero-based index of the first test returned in this page")]
        public int StartIndex { get; set; }

        [JsonProperty("maxCount")]
        [McpToolResult("Maximum number of tests requested for this page")]
        public int MaxCount { get; set; }

        [JsonProperty("totalCount")]
        [McpToolResult("Total number of tests available")]
        public int TotalCount { get; set; }

        [JsonProperty("coveragePointCount")]
        [McpToolResult("Number of coverage points recorded on the line")]
        public int CoveragePointCount { get; set; }

        /// <summary>
        /// Compared with TotalCount, this shows the filter's effect: a value of 12 here with a
        /// TotalCount of 5 means 7 covering tests were filtered out.
        /// </summary>
        [JsonProperty("unfilteredTestCount")]
        [McpToolResult("Number of tests covering the line before the test filter was applied")]
        public int UnfilteredTestCount { get; set; }

        [JsonProperty("tests")]
        [McpToolResult("Covering tests ordered by project and name")]
        public McpTest[] Tests { get; set; }
    }
}
