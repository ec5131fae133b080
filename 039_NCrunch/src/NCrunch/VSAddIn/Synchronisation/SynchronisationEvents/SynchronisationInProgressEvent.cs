/*
 * Event reporting synchronisation progress; for example, index 3 and total 10 give the summary
 * "Sync in progress (3 of 10) ".
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn.Synchronisation.SynchronisationEvents
{
    public class SynchronisationInProgressEvent : RoutedEvent
    {
        public SynchronisationInProgressEvent()
        {
        }

        public int ProjectIndexUnderSynchronisation { get; private set; }
        public int TotalProjects { get; private set; }

        protected override string GetEventSummary()
        {
            return string.Format("Sync in progress ({0} of {1}) ", ProjectIndexUnderSynchronisation, TotalProjects);
        }
    }
}
