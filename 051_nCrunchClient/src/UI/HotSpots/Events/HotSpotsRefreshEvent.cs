/*
 * Event carrying a complete hot-spots snapshot: the line rows, the solution tree rows, whether the
 * data was limited and the total row count.
 */
namespace nCrunch.Client.UI.HotSpots.Events;

using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping;

public class HotSpotsRefreshEvent : SharedEvent
{
    public int TotalNumberOfRows { get; }
    public bool DataIsLimited { get; }
    public TreeGridRowCollection SolutionRows { get; }
    public TreeGridRowCollection Rows { get; }
    public bool StillRequiresRefresh { get; }

    /// <summary>
    /// StillRequiresRefresh defaults to true; the synchroniser passes its own stale flag, which is
    /// false right after a rebuild.
    /// </summary>
    public HotSpotsRefreshEvent(TreeGridRowCollection rows, TreeGridRowCollection solutionRowCollection, bool dataIsLimited, int totalNumberOfRows, bool stillRequiresRefresh = true) {
        TotalNumberOfRows = totalNumberOfRows;
        DataIsLimited = dataIsLimited;
        SolutionRows = solutionRowCollection;
        Rows = rows;
        StillRequiresRefresh = stillRequiresRefresh;
    }

    protected override string GetEventSummary() {
        return null;
    }
}
