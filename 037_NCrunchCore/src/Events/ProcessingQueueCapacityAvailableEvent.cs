/*
 * Routed event carrying a count of unprocessed tasks in the queue, with no summary. The count is
 * fixed at construction and exposed read-only.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Events
{
    public class ProcessingQueueCapacityAvailableEvent :RoutedEvent
    {
        private readonly int _unprocessedTasksInQueue;

        public ProcessingQueueCapacityAvailableEvent(int unprocessedTasksInQueue)
        {
            _unprocessedTasksInQueue = unprocessedTasksInQueue;
        }

        public int UnprocessedTasksInQueue
        {
            get { return  _unprocessedTasksInQueue; }
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
