/*
 * Builds the folder hierarchy under a project node. Code members are grouped by their directory
 * relative to the project file's directory, case-insensitively. Files with an empty relative path
 * become direct children. Each other group becomes a directory node keyed by its relative path,
 * and these nodes are then linked to parent folders. Missing intermediate folders are created on
 * the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class MetricsComponentNode : MetricsTreeNode
    {
        private UIComponent _component;

        public MetricsComponentNode(ISnapshotConfig snapshotConfig, UIComponent component) : base(snapshotConfig)
        {
            this.Name = component.DteName;
            this.PopulateChildNodes(component);

            this.ImageIndex = 1;

            _component = component;
        }

        public override string Id
        {
            get
            {
                return _component.SnapshotComponent.UniqueName;
            }
        }

        public override object GetContextualObject()
        {
            return _component;
        }

        /// <summary>
        /// The list grows while it is being walked, so folders created here are linked in their
        /// turn. Example: if only "A\B\C" holds files, "A\B" and then "A" are created as empty
        /// nodes, and "A" is attached to this node because its parent path is empty.
        /// </summary>
        private void PopulateChildNodes(UIComponent component)
        {
            var directoryNodes = GetDirectoryNodes(component);
            var items = directoryNodes.ToList();
            
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                var parentDirectoryPath = GetParentDirectory(item.Key);
                
                if (parentDirectoryPath.Length == 0)
                {
                    item.Value.Parent = this;
                    this.ChildNodes.Add(item.Value);
                    continue;
                }

                var parentNode = directoryNodes.TryGet(parentDirectoryPath);

                if (parentNode == null)
                {
                    // Registering the new node in the dictionary lets later siblings find it
                    // instead of creating a duplicate folder.
                    parentNode = new MetricsDirectoryNode(_snapshotConfig, GetLastPart(parentDirectoryPath), new UICodeMember[0]);
                    directoryNodes[parentDirectoryPath] = parentNode;
                    items.Add(new KeyValuePair<string, MetricsDirectoryNode>(parentDirectoryPath, parentNode));
                }

                item.Value.Parent = parentNode;
                parentNode.ChildNodes.Add(item.Value);
            }
        }

        /// <summary>
        /// The groups and the dictionary use the same case-insensitive comparer, so each key is
        /// unique and Add cannot fail. Files at the project level are added to this node's children
        /// here, ahead of any folder node.
        /// </summary>
        private Dictionary<string, MetricsDirectoryNode> GetDirectoryNodes(UIComponent component)
        {
            var directories = component.CodeMembers.GroupBy(
                member => GetDirectoryNameForCodeMember(member, component),
                member => member,
                StringComparer.InvariantCultureIgnoreCase);

            var directoryNodes = new Dictionary<string, MetricsDirectoryNode>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var group in directories)
            {
                if (group.Key.Length == 0)
                {
                    foreach (var file in group)
                    {
                        var childNode = new MetricsCodeMemberNode(_snapshotConfig, file);
                        this.ChildNodes.Add(childNode);
                        childNode.Parent = this;
                    }
                    continue;
                }

                directoryNodes.Add(group.Key, new MetricsDirectoryNode(_snapshotConfig, GetLastPart(group.Key), group));
            }
            return directoryNodes;
        }

        private string GetDirectoryNameForCodeMember(UICodeMember member, UIComponent component)
        {
            var absoluteDirectoryPath = Path.GetDirectoryName(member.FilePath);
            return PathHelper.MakeAbsolutePathRelative(absoluteDirectoryPath, Path.GetDirectoryName(component.SnapshotComponent.ProjFilePath));
        }

        /// <summary>
        /// Drops the last backslash-separated segment: "A\B\C" gives "A\B", and a single segment
        /// gives an empty string, which marks a top-level folder.
        /// </summary>
        private string GetParentDirectory(string absolutePath)
        {
            var directoryParts = absolutePath.Split('\\');
            return directoryParts.Take(directoryParts.Length - 1).JoinAsStrings("\\");
        }

        private string GetLastPart(string absolutePath)
        {
            var directoryParts = absolutePath.Split('\\');
            return directoryParts[directoryParts.Length-1];
        }
    }
}
