/*
 * Leaf row for one code member, keyed by the member id's text and named after its file; the
 * MemberId itself is the row's contextual object.
 */
namespace nCrunch.Client.UI.HotSpots.Rows;

using nCrunch.Common.IO;
using nCrunch.TestExecution;
using System;

[Serializable]
public class HotSpotsCodeMemberRow : HotSpotsStructureRow
{
    private readonly MemberId _id;

    public HotSpotsCodeMemberRow(MemberId id, string fileName) : base(id.ToString()) {
        _id = id;
        PrimaryImageIndex = 4;
        Name = fileName;
    }

    public override object GetContextualObject() {
        return _id;
    }
}
