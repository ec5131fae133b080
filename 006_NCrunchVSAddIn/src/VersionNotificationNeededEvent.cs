/*
 * Routed event that carries a version notification message; it reports no summary text.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn
{
    public class VersionNotificationNeededEvent : RoutedEvent
    {
        public VersionNotificationNeededEvent(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
