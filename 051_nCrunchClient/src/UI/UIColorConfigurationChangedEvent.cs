/*
 * Event with no data, signalling that the UI colour configuration changed; it supplies no summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI
{
    public class UIColorConfigurationChangedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
