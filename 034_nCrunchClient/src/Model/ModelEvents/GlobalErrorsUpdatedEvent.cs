/*
 * Event with no summary, published when the global error set changes.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.GlobalErrorHandling
{
    public class GlobalErrorsUpdatedEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
