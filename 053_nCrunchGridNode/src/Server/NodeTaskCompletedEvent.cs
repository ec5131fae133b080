using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;

namespace nCrunch.GridNode
{
    /// <summary>
    /// Raised when a task this node ran for a client has finished; keyed by the client's address,
    /// so the client's server node sends the result.
    /// </summary>
    public class NodeTaskCompletedEvent : RoutedEvent
    {
        public NodeTaskCompletedEvent(TaskLogic task, bool wasSuccessful, GridClientDescription clientDescription)
        {
            Task = task;
            WasSuccessful = wasSuccessful;
            ClientDescription = clientDescription;
        }

        public TaskLogic Task { get; private set; }
        public bool WasSuccessful { get; private set; }
        public GridClientDescription ClientDescription { get; private set; }

        public override object Key => ClientDescription.Address;

        protected override string GetEventSummary() => $"{Task.TaskId}:{WasSuccessful}";
    }
}
