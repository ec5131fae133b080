/*
 * Routed event carrying the Guids of queued test tasks, stored as given, with no summary.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Events
{
    public class TestTasksQueuedEvent : RoutedEvent
    {
        public TestTasksQueuedEvent(Guid[] queuedTestTaskIds)
        {
            QueuedTestTaskIds = queuedTestTaskIds;
        }

        public Guid[] QueuedTestTaskIds { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
