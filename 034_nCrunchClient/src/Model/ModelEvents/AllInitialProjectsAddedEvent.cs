/*
 * A routed event that carries no data, and it reports no summary text.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class AllInitialProjectsAddedEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
