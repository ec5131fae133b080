/*
 * Carries, as a routed event, a grid node's identifier together with the number of tasks it is
 * running for other clients. Both values are set once in the constructor and exposed read-only.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class GridNodeTaskCountFromOtherClientsUpdatedEvent : RoutedEvent
    {
        GridNodeId server;
        int taskCountForOtherUsers;

        public GridNodeTaskCountFromOtherClientsUpdatedEvent(GridNodeId server, int taskCountForOtherUsers)
        {
            this.server = server;
            this.taskCountForOtherUsers = taskCountForOtherUsers;
        }

        public GridNodeId Server
        {
            get { return server; }
        }

        public int TaskCountForOtherUsers
        {
            get { return taskCountForOtherUsers; }
        }

        protected override string GetEventSummary()
        {
            // Joins the node's string form and the count with no separator between them.
            return Server.ToString() + TaskCountForOtherUsers;
        }
    }
}
