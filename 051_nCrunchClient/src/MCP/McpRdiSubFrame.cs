using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// A group of nested frames (loop iterations or calls) sharing one scope.
    /// </summary>
    public class McpRdiSubFrame
    {
        [JsonProperty("frameCount")]
        [McpToolResult("Number of frames in the group")]
        public int FrameCount { get; set; }

        [JsonProperty("scopeFrameId")]
        [McpToolResult("Opaque ID of the first frame; pass to SelectRDIFrame scopeFrameId to inspect it")]
        public string ScopeFrameId { get; set; }
    }
}
