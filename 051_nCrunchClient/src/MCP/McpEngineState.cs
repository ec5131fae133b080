/*
 * Engine lifecycle states reported over MCP: starting, running, idle, shutting down.
 */
namespace nCrunch.Client.MCP
{
    public enum McpEngineState
    {
        Starting,
        Running,
        Idle,
        ShuttingDown
    }
}
