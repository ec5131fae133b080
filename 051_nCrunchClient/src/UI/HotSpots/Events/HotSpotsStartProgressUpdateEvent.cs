/*
 * Event with no payload; its type alone is the signal, and it gives no summary.
 */
namespace nCrunch.Client.UI.HotSpots.Events;

using nCrunch.Common.EventPiping;

public class HotSpotsStartProgressUpdateEvent : SharedEvent
{
    protected override string GetEventSummary() {
        return null;
    }
}
