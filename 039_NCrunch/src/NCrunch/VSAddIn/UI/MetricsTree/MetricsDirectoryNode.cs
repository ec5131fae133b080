/*
 * Represents one folder in the metrics tree and creates a child file node for each code member
 * passed in. Its Id appends a backslash and its own name to ParentId.
 */
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class MetricsDirectoryNode : MetricsTreeNode
    {
        public MetricsDirectoryNode(ISnapshotConfig snapshotConfig, string name, IEnumerable<UICodeMember> members) : base(snapshotConfig)
        {
            this.Name = name;
            this.ImageIndex = 2;

            foreach (var member in members)
            {
                var childNode = new MetricsCodeMemberNode(snapshotConfig, member);
                childNode.Parent = this;
                this.ChildNodes.Add(childNode);
            }
        }

        public override string Id
        {
            get
            {
                return ParentId + '\\' + Name;
            }
        }
    }
}
