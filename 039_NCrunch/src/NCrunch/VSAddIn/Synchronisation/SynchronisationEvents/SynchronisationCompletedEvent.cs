/*
 * Event marking that synchronisation has finished; it gives no summary text.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn.Synchronisation.SynchronisationEvents
{
    public class SynchronisationCompletedEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
