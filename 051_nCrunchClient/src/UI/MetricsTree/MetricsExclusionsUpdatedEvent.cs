/*
 * Event carrying no data, with a null summary, that signals a change to the metrics exclusion
 * list.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.MetricsTree
{
    public class MetricsExclusionsUpdatedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
