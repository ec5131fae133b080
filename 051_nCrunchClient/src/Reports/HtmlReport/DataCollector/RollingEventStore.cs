/*
 * Event store over a ten-minute rolling window that replaces Storage and reinitialises; each
 * Aggregate clears Tasks and rebuilds them from events still in the window, leaving Storage
 * uncleared.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
    public class RollingEventStore : EventStore
    {
        private const int _minutesToKeepEvents = 10;

        public RollingEventStore()
        {
            Storage = new RollingEventsCollection(_minutesToKeepEvents);
            Initialise();
        }

        public override void Aggregate()
        {
            Tasks.Clear();

            Tasks.AddGroupedEvents(GetAllTaskEvents());
            Tasks.AddGridNodeEvents(Storage.Events.AllGridNodeEvents);
            PopulateNodes();
        }
    }
}
