/*
 * Event with no payload; the synchroniser publishes it when shown data has gone stale.
 */
namespace nCrunch.Client.UI.HotSpots.Events;

using nCrunch.Common.EventPiping;

public class HotSpotsDataIsOutOfDateEvent : SharedEvent
{
    protected override string GetEventSummary() {
        return null;
    }
}
