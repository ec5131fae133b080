/*
 * Signals that initialisation has finished; it carries no data, so its summary is null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.InitialisationEvents
{
    public class InitialisationCompletedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
