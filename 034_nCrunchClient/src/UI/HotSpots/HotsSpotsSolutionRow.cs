/*
 * Creates the top solution row for the hot-spots tree: image 0, named from the Solution column
 * constant, and already expanded.
 */
using System;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.Client.UI.HotSpots
{
    [Serializable]
    public class HotsSpotsSolutionRow : HotSpotsStructureRow
    {
        public HotsSpotsSolutionRow(string id)
            : base(id)
        {
            PrimaryImageIndex = 0;
            Name = HotSpotsGridColumns.Solution;
            IsExpanded = true;
        }
    }
}
