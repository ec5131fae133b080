/*
 * Level of a node in an MCP metrics tree: solution, project or file.
 */
namespace nCrunch.Client.MCP
{
    public enum McpMetricsTreeNodeKind
    {
        Solution,
        Project,
        File
    }
}
