/*
 * An event with no data and a null summary. As a RiderSharedEvent it also passes through
 * Rider-only pump lanes.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineInitialisedEvent : RiderSharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
