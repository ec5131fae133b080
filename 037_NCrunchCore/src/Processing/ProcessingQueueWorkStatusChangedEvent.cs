/*
 * Routed event with no payload whose summary is always null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Processing
{
    public class ProcessingQueueWorkStatusChangedEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
