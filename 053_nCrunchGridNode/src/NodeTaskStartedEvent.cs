/*
 * Carries a started node task through event piping; its summary joins the task id and client
 * description with a colon.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid.Messages;

namespace nCrunch.GridNode
{
    public class NodeTaskStartedEvent : RoutedEvent
    {
        public NodeTaskStartedEvent(NodeTaskInProgress task)
        {
            Task = task;
        }

        public NodeTaskInProgress Task { get; private set; }

        protected override string GetEventSummary() => $"{Task.TaskId}:{Task.ClientDescription}";
    }
}
