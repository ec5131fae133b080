/*
 * A payload-free shared event whose summary is null; its type alone is what subscribers receive.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.HotSpots
{
    public class HotSpotsToggleInclusionEvent : SharedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
