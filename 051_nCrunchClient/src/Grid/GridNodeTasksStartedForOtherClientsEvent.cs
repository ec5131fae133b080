/*
 * Routed event listing the tasks a grid node has started for other clients, with the node's id.
 * The array itself is the payload and the summary is null.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.Client.Grid
{
    public class GridNodeTasksStartedForOtherClientsEvent : RoutedEvent
    {
        public GridNodeTasksStartedForOtherClientsEvent(GridNodeId nodeId, NodeTaskInProgress[] tasks)
        {
            Tasks = tasks;
            NodeId = nodeId;
        }

        public GridNodeId NodeId
        {
            get;
            private set;
        }

        public NodeTaskInProgress[] Tasks
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
