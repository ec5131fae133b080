/*
 * Represents one typed content item of a tool result, serialized as "type" and "text", with both
 * values fixed at construction.
 */
using Newtonsoft.Json;

namespace nCrunch.Client.MCP
{
    public class McpToolContent
    {
        public McpToolContent(string type, string text)
        {
            Type = type;
            Text = text;
        }

        [JsonProperty("type")]
        public string Type { get; private set; }

        [JsonProperty("text")]
        public string Text { get; private set; }
    }
}
