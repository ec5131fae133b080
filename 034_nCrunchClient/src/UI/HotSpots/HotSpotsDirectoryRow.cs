/*
 * A serializable directory row with a display name. The constructor adds one code member row per
 * given member as a child and sets each child's Parent to this directory row. Passing an empty
 * sequence gives an empty directory row.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.Client.UI.HotSpots
{
    [Serializable]
    public class HotSpotsDirectoryRow : HotSpotsStructureRow
    {
        public HotSpotsDirectoryRow(string id, string name, IEnumerable<ModelCodeMember> members) : base(id)
        {
            Name = name;
            PrimaryImageIndex = 3;

            foreach (var modelCodeMember in members)
            {
                this.ChildRows.Add(new HotSpotsCodeMemberRow(modelCodeMember.Id, modelCodeMember.FilePath.GetFileName()) { Parent = this });
            }
        }
    }
}
