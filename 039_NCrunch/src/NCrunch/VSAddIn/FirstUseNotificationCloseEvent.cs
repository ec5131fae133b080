/*
 * Routed event with no payload whose event summary is null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn
{
    public class FirstUseNotificationCloseEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
