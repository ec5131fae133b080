/*
 * One page of recorded values for a single data point, returned to a tool caller. StartIndex and
 * Values give the page's position and content within TotalValueCount. HasMore says whether another
 * cached page follows. The two limit signals, DataValueLimitReached and Message, qualify how
 * complete the whole set is, so a caller must check all three before concluding a value never
 * occurred. Deduplicated reports whether the count was taken after merging repeated strings.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    public class McpRdiDataPointValues
    {
        [JsonProperty("dataPointId")]
        public string DataPointId { get; set; }

        [JsonProperty("message")]
        [McpToolResult("Warnings or problems encountered during the value search.", IsNullable = true)]
        public string Message { get; set; }

        [JsonProperty("totalValueCount")]
        [McpToolResult("Number of available matching values after optional deduplication, bounded at 10000; not an uncapped occurrence count or proof all recordings were searchable.")]
        public int TotalValueCount { get; set; }

        [JsonProperty("startIndex")]
        public int StartIndex { get; set; }

        [JsonProperty("hasMore")]
        [McpToolResult("Whether another cached page is available. False does not imply an exhaustive search: also check dataValueLimitReached and message.")]
        public bool HasMore { get; set; }

        [JsonProperty("dataValueLimitReached")]
        [McpToolResult("A value cap was reached, so matching values may be omitted. Further paging cannot bypass the cap; narrow search or the test selection. Also read message for reported recording limitations.")]
        public bool DataValueLimitReached { get; set; }

        [JsonProperty("deduplicated")]
        public bool Deduplicated { get; set; }

        [JsonProperty("values")]
        [McpToolResult("Recorded value strings for this page across the whole selection, with (null) representing null. No per-value test, frame or timestamp identity; filter and inspect a frame before attributing a value to an execution.")]
        public string[] Values { get; set; }
    }
}
