/*
 * Carries one row of the metrics tree to an MCP client. Each property's JSON name comes from its
 * JsonProperty attribute, and its description for the tool caller comes from McpToolResult.
 * IsNullable marks the fields that can be null, such as the paths of the solution node or a
 * missing coverage percentage. The line counts are plain integers copied into the row, with no
 * logic here.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace nCrunch.Client.MCP
{
    /// <summary>
    /// One solution, project or file node of the metrics tree, in depth-first order.
    /// </summary>
    public class McpMetricsTreeNode
    {
        [JsonProperty("nodeId")]
        [McpToolResult("Metrics tree ID of the node")]
        public string NodeId { get; set; }

        /// <summary>
        /// Because nodes come in depth-first order, a flat list can be rebuilt into a tree: a
        /// node's parent is the nearest earlier node with a smaller depth.
        /// </summary>
        [JsonProperty("depth")]
        [McpToolResult("0 for the solution, 1 for a project, 2 for a file")]
        public int Depth { get; set; }

        [JsonProperty("kind")]
        [McpToolResult("Solution, Project or File")]
        [JsonConverter(typeof(StringEnumConverter))]
        public McpMetricsTreeNodeKind Kind { get; set; }

        [JsonProperty("name")]
        [McpToolResult("Display name of the node")]
        public string Name { get; set; }

        [JsonProperty("childCount")]
        [McpToolResult("Number of projects under the solution, or of files under a project")]
        public int ChildCount { get; set; }

        [JsonProperty("projectName")]
        [McpToolResult("Name of the project the node belongs to, or null for the solution", IsNullable = true)]
        public string ProjectName { get; set; }

        [JsonProperty("absolutePath")]
        [McpToolResult("Absolute path of the project file or source file, or null for the solution", IsNullable = true)]
        public string AbsolutePath { get; set; }

        [JsonProperty("relativePath")]
        [McpToolResult("Path of the source file relative to its project directory, or null when the node is not a file", IsNullable = true)]
        public string RelativePath { get; set; }

        [JsonProperty("codeLines")]
        [McpToolResult("Number of lines of code")]
        public int CodeLines { get; set; }

        [JsonProperty("compiledLines")]
        [McpToolResult("Number of lines that hold compiled code")]
        public int CompiledLines { get; set; }

        [JsonProperty("coveredLines")]
        [McpToolResult("Number of compiled lines covered by the contributing tests")]
        public int CoveredLines { get; set; }

        [JsonProperty("uncoveredLines")]
        [McpToolResult("Number of compiled lines not covered by the contributing tests")]
        public int UncoveredLines { get; set; }

        [JsonProperty("excludedLines")]
        [McpToolResult("Number of lines excluded from coverage metrics")]
        public int ExcludedLines { get; set; }

        /// <summary>
        /// Nullable so that a node with no compiled lines can report null instead of a percentage.
        /// </summary>
        [JsonProperty("codeCoveragePercentage")]
        [McpToolResult("Percentage of compiled lines covered, or null when there are none", IsNullable = true)]
        public decimal? CodeCoveragePercentage { get; set; }

        [JsonProperty("isExcludedFromAggregation")]
        [McpToolResult("Whether the node is left out of its parent's totals")]
        public bool IsExcludedFromAggregation { get; set; }
    }
}
