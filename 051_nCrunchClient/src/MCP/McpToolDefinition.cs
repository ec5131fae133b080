/*
 * Describes a tool for listing: its name, description and input JSON schema, plus an optional
 * output schema and annotations. The output schema and annotations are omitted from JSON when
 * null. Annotations can be assigned after construction, while the other values are fixed.
 * JsonConstructor makes Newtonsoft rebuild instances through the four-argument constructor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace nCrunch.Client.MCP
{
    public class McpToolDefinition
    {
        public McpToolDefinition(string name, string description, JObject inputSchema) : this(name, description, inputSchema, null)
        {
        }

        [JsonConstructor]
        public McpToolDefinition(string name, string description, JObject inputSchema, JObject outputSchema)
        {
            Name = name;
            Description = description;
            InputSchema = inputSchema;
            OutputSchema = outputSchema;
        }

        [JsonProperty("annotations", NullValueHandling = NullValueHandling.Ignore)]
        public JObject Annotations { get; set; }

        [JsonProperty("name")]
        public string Name { get; private set; }

        [JsonProperty("description")]
        public string Description { get; private set; }

        [JsonProperty("inputSchema")]
        public JObject InputSchema { get; private set; }

        [JsonProperty("outputSchema", NullValueHandling = NullValueHandling.Ignore)]
        public JObject OutputSchema { get; private set; }
    }
}
