/*
 * Wraps a message string as a routed event whose summary is null, so it adds no summary text when
 * the event is described.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn
{
    public class VersionNotificationNeededEvent : RoutedEvent
    {
        public VersionNotificationNeededEvent(String message)
        {
            Message = message;
        }

        public String Message { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
