/*
 * Serialized form of a data point that the selected frame never reached, giving its encoded ID,
 * its name and its one-based source line, which is 0 when the line is unknown.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    public class McpRdiDataPoint
    {
        [JsonProperty("dataPointId")]
        [McpToolResult("Opaque data-point ID for GetDataPointValues or SelectRDIFrame dataPointFilters; identifies a value location, not a frame to navigate to.")]
        public string DataPointId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("lineNumber")]
        public int LineNumber { get; set; }
    }
}
