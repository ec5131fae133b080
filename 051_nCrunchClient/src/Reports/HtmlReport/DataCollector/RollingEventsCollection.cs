/*
 * Event collection that, each time an event is added, first drops events and utilisations older
 * than MinutesToKeepEvents before local DateTime.Now, so it holds only that trailing window.
 */
using System;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
    public class RollingEventsCollection : EventsCollection
    {
        public int MinutesToKeepEvents { get; set; }

        public RollingEventsCollection()
        {
            MinutesToKeepEvents = 10;
        }

        public RollingEventsCollection(int minutesToKeepEvents)
        {
            MinutesToKeepEvents = minutesToKeepEvents;
        }

        public override void AddEvent(CollectedEvent collectedEvent)
        {
            // With the default 10 minutes, an event added at 12:30 removes everything collected
            // before 12:20.
            var cutoffTime = DateTime.Now.AddMinutes(-1*MinutesToKeepEvents);

            Events.RemoveOlderThan(cutoffTime);
            Utilisations.RemoveOlderThan(cutoffTime);

            base.AddEvent(collectedEvent);
        }
    }
}
