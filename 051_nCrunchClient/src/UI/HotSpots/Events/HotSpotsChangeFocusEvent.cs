/*
 * Event carrying the ids of the rows to focus on; params lets callers pass ids one by one or as an
 * array.
 */
namespace nCrunch.Client.UI.HotSpots.Events;

using nCrunch.Common.EventPiping;

public class HotSpotsChangeFocusEvent : SharedEvent
{
    public string[] SelectedRowIds { get; }

    public HotSpotsChangeFocusEvent(params string[] selectedRowIds) {
        SelectedRowIds = selectedRowIds;
    }

    protected override string GetEventSummary() {
        return null;
    }
}
