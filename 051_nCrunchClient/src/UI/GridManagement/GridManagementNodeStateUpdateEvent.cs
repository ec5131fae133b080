/*
 * Event carrying two row collections, the expanded activity rows and the expanded error rows, both
 * set once in the constructor; GetEventSummary returns null, so it gives no summary.
 */
namespace nCrunch.Client.UI.GridManagement;

using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;

public class GridManagementNodeStateUpdateEvent : SharedEvent
{
    public GridManagementNodeStateUpdateEvent(TreeGridRowCollection expandedActivityRows, TreeGridRowCollection expandedErrorRows) {
        ExpandedActivityRows = expandedActivityRows;
        ExpandedErrorRows = expandedErrorRows;
    }

    public TreeGridRowCollection ExpandedActivityRows { get; private set; }
    public TreeGridRowCollection ExpandedErrorRows { get; private set; }

    protected override string GetEventSummary() {
        return null;
    }
}
