/*
 * Root row for the whole solution, with a fixed name and image 0, expanded from the start.
 */
namespace nCrunch.Client.UI.HotSpots.Rows;

using System;

[Serializable]
public class HotsSpotsSolutionRow : HotSpotsStructureRow
{
    public HotsSpotsSolutionRow(string id) : base(id) {
        PrimaryImageIndex = 0;
        Name = "Entire Solution";
        IsExpanded = true;
    }
}
