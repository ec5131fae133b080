/*
 * Row for one directory; its constructor creates a code-member leaf for each given member and
 * links it to this row, and it uses image 3.
 */
namespace nCrunch.Client.UI.HotSpots.Rows;

using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Common.IO;
using System;

[Serializable]
public class HotSpotsDirectoryRow : HotSpotsStructureRow
{
    public HotSpotsDirectoryRow(string id, string name, IEnumerable<ModelCodeMember> members) : base(id)
    {
        Name = name;
        PrimaryImageIndex = 3;

        foreach(ModelCodeMember codeMember in members)
        {
            HotSpotsCodeMemberRow codeMemberRow = new HotSpotsCodeMemberRow(codeMember.Id,
                codeMember.FilePath.GetFileName());
            // Each leaf gets its Parent set before it joins ChildRows, so the link exists in both
            // directions.
            codeMemberRow.Parent = this;
            ChildRows.Add(codeMemberRow);
        }
    }
}
