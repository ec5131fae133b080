/*
 * A serializable hot spots row for one code member: its row id is MemberId.ToString(), its display
 * name is the file name, and GetContextualObject returns the MemberId itself.
 */
using System;
using nCrunch.TestExecution;

namespace nCrunch.Client.UI.HotSpots
{
    [Serializable]
    public class HotSpotsCodeMemberRow : HotSpotsStructureRow
    {
        private readonly MemberId _id;

        public HotSpotsCodeMemberRow(MemberId id, string fileName)
           : base(id.ToString())
        {
            _id = id;
            PrimaryImageIndex = 4;
            Name = fileName;
        }

        public override object GetContextualObject()
        {
            return _id;
        }
    }
}
