/*
 * Test outcome reported over MCP: pass, fail or not run.
 */
namespace nCrunch.Client.MCP
{
    public enum McpTestResult
    {
        Pass,
        Fail,
        NotRun
    }
}
