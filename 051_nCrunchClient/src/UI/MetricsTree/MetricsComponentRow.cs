/*
 * Builds the metrics row for one project component and the directory subtree under it. Code
 * members are grouped by their folder relative to the project file's folder, and members at the
 * project root become direct children. Each folder group becomes a directory row.
 * CreateChildRowsForComponent then links each directory row under its parent folder, creating
 * empty rows for intermediate folders that hold no members. Directory paths and ids are joined
 * with backslashes and compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.MetricsTree
{
    [System.Serializable]
    public class MetricsComponentRow : MetricsTreeRow
    {
        private readonly ComponentUniqueName _componentUniqueName;
        [System.NonSerialized]
        private readonly ModelComponent _component;

        /// <summary>
        /// The row id is the component's unique name, and directory row ids are built by appending
        /// relative paths to it.
        /// </summary>
        public MetricsComponentRow(ModelComponent component) : base(component.SnapshotComponent.UniqueName.ToString())
        {
            _component = component;

            // Example: a DteName of "Core" with a visible target framework "net6.0" gives "Core
            // <net6.0>". With no visible framework, it gives just "Core".
            Name = _component.VisibleTargetFramework == null
                   ? _component.DteName
                   : _component.DteName + " <" + _component.VisibleTargetFramework + ">";

            PrimaryImageIndex = component.SnapshotComponent.IsTestProject ? 2 : 1;
            _componentUniqueName = component.SnapshotComponent.UniqueName;
        }

        public override object GetContextualObject() => _componentUniqueName;

        /// <summary>
        /// Must run after construction because it reads the component's code members. Root-level
        /// members are added to this row while the directory rows are being built.
        /// </summary>
        public void CreateChildRowsForComponent()
        {
            var primaryDirectoryRows = createPrimaryDirectoryRows(_component);
            var directoryRowList = primaryDirectoryRows.ToList();

            // The list grows while it is being walked: parent rows created below are appended and
            // handled in later passes, so each new row is itself attached to its own parent.
            for (var i = 0; i < directoryRowList.Count; i++)
            {
                var row = directoryRowList[i];

                var parentDirectoryPath = getParentDirectory(row.Key);

                // A single-segment path such as "Src" has an empty parent and hangs directly under
                // the component row.
                if (parentDirectoryPath.Length == 0)
                {
                    AddChild(row.Value);
                    continue;
                }

                // Example: "Src\Model\Data" looks up "Src\Model". If no member lives directly in
                // "Src\Model", an empty row is made for it, and a later pass attaches that row
                // under a made-up "Src".
                var parentRow = primaryDirectoryRows.TryGet(parentDirectoryPath);

                if (parentRow == null)
                {
                    parentRow = new MetricsDirectoryRow(Id + "\\" + parentDirectoryPath, getShortDirectoryName(parentDirectoryPath), new ModelCodeMember[0]);
                    // Storing the new row means sibling folders that share this parent find it and
                    // are not given a duplicate.
                    primaryDirectoryRows[parentDirectoryPath] = parentRow;
                    directoryRowList.Add(new KeyValuePair<string, MetricsDirectoryRow>(parentDirectoryPath, parentRow));
                }

                parentRow.AddChild(row.Value);
            }
        }

        private Dictionary<string, MetricsDirectoryRow> createPrimaryDirectoryRows(ModelComponent component)
        {
            // The InvariantCultureIgnoreCase grouping merges folders that differ only in case,
            // such as "Src" and "src", into one group.
            var memberGroups = component.CodeMembers.GroupBy(c => getRelativeCodeMemberDirectoryPath(c, component), c => c, StringComparer.InvariantCultureIgnoreCase);
            var directoryRows = new Dictionary<string, MetricsDirectoryRow>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var memberGroup in memberGroups)
            {
                // An empty relative path means the member's file sits in the project folder
                // itself, so it gets no directory row.
                if (memberGroup.Key.Length == 0)
                {
                    foreach (var member in memberGroup)
                    {
                        var memberRow = new MetricsCodeMemberRow(member.Id.ToString(), member);
                        AddChild(memberRow);
                    }
                    continue;
                }

                directoryRows.Add(memberGroup.Key, new MetricsDirectoryRow(Id + "\\" + memberGroup.Key, getShortDirectoryName(memberGroup.Key), memberGroup));
            }

            return directoryRows;
        }

        private string getRelativeCodeMemberDirectoryPath(ModelCodeMember member, ModelComponent component)
        {
            return member.FilePath.Directory.MakeRelativeTo(component.SnapshotComponent.ProjFilePath.Directory);
        }

        /// <summary>
        /// Example: "A\B\C" gives "A\B", and "A" gives an empty string because zero parts are
        /// joined.
        /// </summary>
        private string getParentDirectory(string dir)
        {
            var parts = dir.Split('\\');
            return parts.Take(parts.Length - 1).JoinAsStrings("\\");
        }

        /// <summary>
        /// Example: "A\B\C" gives "C". A path without a backslash comes back unchanged.
        /// </summary>
        private string getShortDirectoryName(string dir)
        {
            var parts = dir.Split('\\');
            return parts[parts.Length - 1];
        }
    }
}
