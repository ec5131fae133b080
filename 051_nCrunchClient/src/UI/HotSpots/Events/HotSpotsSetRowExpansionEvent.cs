/*
 * Event carrying a flag that the synchroniser applies as a one-off expand or collapse override
 * while it rebuilds the solution rows.
 */
namespace nCrunch.Client.UI.HotSpots.Events;

using nCrunch.Common.EventPiping;

public class HotSpotsSetRowExpansionEvent : SharedEvent
{
    public bool IsExpanded { get; }

    public HotSpotsSetRowExpansionEvent(bool isExpanded) {
        IsExpanded = isExpanded;
    }

    protected override string GetEventSummary() {
        return null;
    }
}
