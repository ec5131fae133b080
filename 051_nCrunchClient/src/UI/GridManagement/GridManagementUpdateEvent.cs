/*
 * Carries one grid refresh: AllRows holds the rows as built, with the local row first, and Rows
 * holds the same rows sorted for display. Its event summary is null.
 */
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.EventPiping; 

namespace nCrunch.Client.UI.GridManagement
{
    public class GridManagementUpdateEvent : SharedEvent
    {
        public GridManagementUpdateEvent(GridManagementRow[] allRows, TreeGridRowCollection rows)
        {
            AllRows = allRows;
            Rows = rows;
        }

        public GridManagementRow[] AllRows { get; private set; }
        public TreeGridRowCollection Rows { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
