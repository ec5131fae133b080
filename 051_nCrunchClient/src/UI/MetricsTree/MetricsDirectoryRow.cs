/*
 * Groups the code members found in one folder under a single metrics row labelled with the
 * folder's last name segment, creating a member row for each.
 */
using System.Collections.Generic;
using nCrunch.Client.Model;

namespace nCrunch.Client.UI.MetricsTree
{
    [System.Serializable]
    public class MetricsDirectoryRow : MetricsTreeRow
    {
        public MetricsDirectoryRow(string id, string name, IEnumerable<ModelCodeMember> members)
            : base(id)
        {
            Name = name;
            PrimaryImageIndex = 3;

            // Children are added to ChildRows with Parent set by hand. An empty member list gives
            // an intermediate folder row whose only children are added later.
            foreach (var member in members)
            {
                var memberRow = new MetricsCodeMemberRow(member.Id.ToString(), member);
                memberRow.Parent = this;
                ChildRows.Add(memberRow);
            }
        }
    }
}
