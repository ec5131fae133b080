/*
 * Event with no data that requests termination of all test tasks.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI
{
    public class TerminateAllTestTasksRequestedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
