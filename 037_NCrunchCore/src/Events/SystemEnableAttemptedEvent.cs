/*
 * Routed event with no data and no log summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Events
{
    public class SystemEnableAttemptedEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
