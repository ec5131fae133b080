/*
 * Event with no payload; its type is the whole message, and its summary is null.
 */
namespace nCrunch.Client.UI.HotSpots.Events;

using nCrunch.Common.EventPiping;

public class HotSpotsToggleInclusionEvent : SharedEvent
{
    protected override string GetEventSummary() {
        return null;
    }
}
