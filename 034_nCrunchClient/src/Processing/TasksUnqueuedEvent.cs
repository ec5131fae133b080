/*
 * Routed event carrying TaskInfo entries for unqueued tasks; its event summary is always null.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Processing
{
    public class TasksUnqueuedEvent : RoutedEvent
    {
        public TaskInfo[] TasksUnqueued { get; private set; }
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
