/*
 * One recorded value on an executed line, as McpRdiFrameMapper builds it. A call with a recorded
 * return value is listed under the return value's data point but takes its navigation target from
 * the call marker. A call without a return value keeps the marker's own ID and has a null Value.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    public class McpRdiDataPointValue
    {
        [JsonProperty("dataPointId")]
        [McpToolResult("Opaque ID for querying this data point with GetDataPointValues or filtering SelectRDIFrame. A call with value=null has no recorded return values to search.")]
        public string DataPointId { get; set; }

        [JsonProperty("callTargetFrameId")]
        [McpToolResult("Opaque call-target ID within the displayed test; pass to SelectRDIFrame scopeFrameId to inspect the callee. Independent of value: a void call can still be navigable. Null when navigation is unavailable.", IsNullable = true)]
        public string CallTargetFrameId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        [McpToolResult("Recorded value text for this frame, or an error/unsupported-value message. JSON null means a method call without a recorded return value (for example, void); the string (null) means an actual recorded null. Use callTargetFrameId for navigation, not this value.", IsNullable = true)]
        public string Value { get; set; }
    }
}
