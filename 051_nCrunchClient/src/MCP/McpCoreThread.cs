/*
 * Runs an action through QueuedActionHandler's switch to the core thread, catching any exception
 * inside the delegate and rethrowing it to the caller once the switch call returns.
 */
using System;
using nCrunch.Core.Threading;

namespace nCrunch.Client.MCP
{
    public class McpCoreThread
    {
        public static void Execute(Action action)
        {
            Exception failure = null;
            QueuedActionHandler.SwitchToCoreThreadFromNonUIThread(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                }
            );
            if (failure != null)
                throw failure;
        }
    }
}
