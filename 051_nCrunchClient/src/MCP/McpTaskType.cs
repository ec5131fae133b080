/*
 * Kind of engine task reported over MCP: build, analysis or test.
 */
namespace nCrunch.Client.MCP
{
    public enum McpTaskType
    {
        Build,
        Analysis,
        Test
    }
}
