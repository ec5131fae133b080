/*
 * Event with no payload; only its arrival matters, and it gives no summary.
 */
namespace nCrunch.Client.UI.HotSpots.Events;

using nCrunch.Common.EventPiping;

public class HotSpotsToggleLineInclusionEvent : SharedEvent
{
    protected override string GetEventSummary() {
        return null;
    }
}
