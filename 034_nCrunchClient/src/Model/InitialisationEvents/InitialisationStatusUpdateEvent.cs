/*
 * Carries a free-text initialisation status, which also serves unchanged as the event's summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.InitialisationEvents
{
    public class InitialisationStatusUpdateEvent : SharedEvent
    {
        public string Status { get; private set; }

        protected override string GetEventSummary()
        {
            return Status;
        }
    }
}
