/*
 * Filter that a tool caller sends to narrow recorded values to those seen at one data point; the
 * ID must be the 16-character BASE64 form that McpRdiIdentifier produces for a data point.
 */
using nCrunch.Core.RuntimeDataInspection;
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    public class McpRdiDataPointFilter
    {
        [JsonProperty("dataPointId")]
        [McpToolParameter("Opaque BASE64 dataPointId copied from the currently selected frame, not a call or loop navigation ID.", IsRequired = true)]
        public string DataPointId { get; set; }

        /// <summary>
        /// Recorded nulls appear as the (null) token because McpRdiFrameMapper.FormatValue renders
        /// them that way, so a null filter has to name that token.
        /// </summary>
        [JsonProperty("values")]
        [McpToolParameter("Recorded value strings to match, using OR within this filter; different data-point filters combine with AND. Copy returned text rather than source-code expressions. To include null, place the token (null) first in this array; do not send JSON null. An empty string also matches null.", IsRequired = true)]
        public string[] Values { get; set; }

        [JsonProperty("matchType")]
        [McpToolParameter("ExactMatch (default) compares the entire recorded value text case-insensitively; Contains performs a case-sensitive substring match. Recorded nulls match the full token (null) or an empty string, not arbitrary substrings.")]
        public RdiDataPointFilterType MatchType { get; set; }
    }
}
