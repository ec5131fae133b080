/*
 * Carries no data; publishing it makes the engine state be recomputed.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.EngineState
{
    public class StatusIconNeedsRefreshEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
