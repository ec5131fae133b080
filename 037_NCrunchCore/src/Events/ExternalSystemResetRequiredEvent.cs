/*
 * Shared event that carries no data and gives no log summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Events
{
    public class ExternalSystemResetRequiredEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
