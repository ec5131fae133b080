/*
 * Shared event with no payload; its summary is null, so only its type carries meaning.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class WarningsUpdatedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
