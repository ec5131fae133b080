/*
 * Holds what a tool call returns: an array of text content items plus optional structured JSON.
 * The structured part is left out of the serialized output when it is null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace nCrunch.Client.MCP
{
    public class McpToolCallResult
    {
        public McpToolCallResult(McpToolContent[] content) : this(content, null)
        {
        }

        [JsonConstructor]
        public McpToolCallResult(McpToolContent[] content, JObject structuredContent)
        {
            Content = content;
            StructuredContent = structuredContent;
        }

        [JsonProperty("content")]
        public McpToolContent[] Content { get; private set; }

        [JsonProperty("structuredContent", NullValueHandling = NullValueHandling.Ignore)]
        public JObject StructuredContent { get; private set; }

        /// <summary>
        /// Wraps any value as {"result": value} in the structured part and puts the same JSON,
        /// written compactly, in one "text" item. For example, 5 gives structured {"result":5} and
        /// text "5". A null value becomes a JSON null token.
        /// </summary>
        public static McpToolCallResult FromObject(object value)
        {
            var token = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            var structured = new JObject();
            structured["result"] = token;
            return new McpToolCallResult(new[] { new McpToolContent("text", token.ToString(Formatting.None)) }, structured);
        }
    }
}
