/*
 * Builds a directory row in the metrics tree. The row shows the given name with image index 2 and
 * gets one MetricsCodeMemberRow child per member, keyed by the member's Id and parented to this
 * row. The filter's targeted test set is passed on to each child.
 */
using nCrunch.VSAddIn.UI.TreeGridControl;
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class MetricsDirectoryRow : MetricsTreeRow
    {
        public MetricsDirectoryRow(string id, ISnapshotConfig snapshotConfig, string name, IEnumerable<UICodeMember> members, HashSet<Common.TestName> testsTargetedByFilter) : base(id, snapshotConfig)
        {
            Name = name;
            PrimaryImageIndex = 2;

            foreach (var member in members)
            {
                // Members are added in the order the sequence yields them, and an empty sequence
                // leaves a directory with no children.
                var file = new MetricsCodeMemberRow(member.Id.ToString(), snapshotConfig, member, testsTargetedByFilter);
                file.Parent = this;
                ChildRows.Add(file);
            }
        }
    }
}
