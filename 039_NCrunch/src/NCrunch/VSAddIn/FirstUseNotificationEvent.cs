/*
 * Payload-free routed event whose GetEventSummary returns null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn
{
    public class FirstUseNotificationEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
