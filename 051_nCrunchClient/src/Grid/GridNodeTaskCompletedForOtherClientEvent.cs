/*
 * Routed event saying a task, identified by Guid, finished on a grid node while running for a
 * different client. The summary is the task id.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Grid
{
    public class GridNodeTaskCompletedForOtherClientEvent : RoutedEvent
    {
        public GridNodeTaskCompletedForOtherClientEvent(GridNodeId nodeId, Guid taskId)
        {
            TaskId = taskId;
            NodeId = nodeId;
        }

        public GridNodeId NodeId
        {
            get;
            private set;
        }

        public Guid TaskId
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return TaskId.ToString();
        }
    }
}
