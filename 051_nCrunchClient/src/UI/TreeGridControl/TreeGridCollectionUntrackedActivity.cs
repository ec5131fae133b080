/*
 * Implements the tracked-activity interface with methods that do nothing, so row additions,
 * updates and removals go unrecorded; it only keeps the comparer given to the constructor and
 * exposes it.
 */
using JetBrains.Annotations;

namespace nCrunch.Client.UI.TreeGridControl
{
    public class TreeGridCollectionUntrackedActivity: ITrackedTreeGridCollectionActivity
    {
        public TreeGridCollectionUntrackedActivity([NotNull] TreeGridRowComparer comparer)
        {
            Comparer = comparer;
        }

        public void AddNewRow(TreeGridRow row, int index)
        {}

        public void UpdateRow(TreeGridRow row, int sourceIndex, int destIndex)
        {}

        public void RemoveRow(string rowId, int index)
        {}

        public TreeGridRowComparer Comparer { get; private set; }
    }
}
