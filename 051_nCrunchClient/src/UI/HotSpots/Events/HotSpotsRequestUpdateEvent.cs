/*
 * Event asking for a rebuild limited to RowCount rows, or 1000 when none is given; the
 * synchroniser never uses fewer than 1000.
 */
namespace nCrunch.Client.UI.HotSpots.Events;

using nCrunch.Common.EventPiping;

public class HotSpotsRequestUpdateEvent : SharedEvent
{
    public int RowCount { get; }

    public HotSpotsRequestUpdateEvent() {
        RowCount = 1000;
    }

    public HotSpotsRequestUpdateEvent(int rowCount) {
        RowCount = rowCount;
    }

    protected override string GetEventSummary() {
        return null;
    }
}
