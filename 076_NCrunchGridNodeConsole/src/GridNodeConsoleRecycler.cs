/*
 * Recycles the console-hosted node by disposing the shared server, pausing two seconds, calling
 * the base class's executeRecycler with this assembly's path, then exiting.
 */
using System;
using System.Reflection;
using System.Threading;

using nCrunch.GridNode;
using nCrunch.GridNode.Recycler;

namespace NCrunch.GridNode.Console
{
    public class GridNodeConsoleRecycler : GridNodeServiceRecycler
    {
        private GridNodeServer _server;

        public GridNodeConsoleRecycler(GridNodeServer server)
        {
            _server = server;
        }

        public override void RecycleService()
        {
            _server.Dispose(false);

            Thread.Sleep(2000);

            executeRecycler("recycleconsole", GetType().Assembly.Location);

            // Reached only if executeRecycler returns normally.
            Environment.Exit(0);
        }
    }
}
