/*
 * Builds the directory tree beneath a component row from the component's code members.
 * GenerateHierarchyForComponent groups the members by their directory relative to the project
 * file's directory. Members in the project directory become direct children of this row, and each
 * other directory becomes a directory row holding its members. CreateChildRowsForComponent then
 * attaches each directory row to its parent, creating empty intermediate directory rows for
 * parents that hold no members. Both methods read _modelComponent, which is marked NonSerialized
 * and so is not restored when the row is deserialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.HotSpots
{
    [System.Serializable]
    public class HotSpotsComponentRow : HotSpotsStructureRow
    {
        private readonly ComponentUniqueName _componentUniqueName;
        [System.NonSerialized]
        private readonly ModelComponent _modelComponent;

        public override object GetContextualObject()
        {
            return _componentUniqueName;
        }

        public void CreateChildRowsForComponent()
        {
            Dictionary<string, HotSpotsDirectoryRow> childDirectories = GenerateHierarchyForComponent(_modelComponent);
            List<KeyValuePair<string, HotSpotsDirectoryRow>> pendingDirectories = childDirectories.ToList();

            // Count is read again on every pass because missing parents are appended during the
            // loop. Those new rows are visited later in the same loop, so a whole chain of missing
            // ancestors gets built and linked.
            for (int i = 0; i < pendingDirectories.Count; i++)
            {
                KeyValuePair<string, HotSpotsDirectoryRow> childDirectory = pendingDirectories[i];
                string parentPath = GetPathParentFor(childDirectory.Key);

                // An empty parent means the key has a single segment, such as "a", so the
                // directory sits directly under the component.
                if (parentPath.Length == 0)
                {
                    AddChild(childDirectory.Value);
                    continue;
                }

                HotSpotsDirectoryRow row = childDirectories.TryGet(parentPath);

                // The parent directory holds no members of its own, so an empty row is created for
                // it and queued so that its own parent is resolved later.
                if (row == null)
                {
                    row = new HotSpotsDirectoryRow(Id + HotSpotDirectoryIdSeparator + parentPath, GetLeafOf(parentPath), new ModelCodeMember[0]);
                    childDirectories[parentPath] = row;
                    pendingDirectories.Add(new KeyValuePair<string, HotSpotsDirectoryRow>(parentPath, row));
                }

                row.AddChild(childDirectory.Value);
            }
        }

        private Dictionary<string, HotSpotsDirectoryRow> GenerateHierarchyForComponent(ModelComponent component)
        {
            // Grouping and the dictionary use the same case-insensitive invariant comparer, so
            // "Src" and "src" merge into one group and lookups match either spelling.
            var groups = component.CodeMembers.GroupBy(x => GetRelativeDirectoryFor(x, component), m => m,
                StringComparer.InvariantCultureIgnoreCase);
            Dictionary<string, HotSpotsDirectoryRow> childDirectories = new Dictionary<string, HotSpotsDirectoryRow>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var directoryGroup in groups)
            {
                // An empty key means the member's directory is the project directory itself.
                if (directoryGroup.Key.Length == 0)
                {
                    foreach (var codeMember in directoryGroup)
                    {
                        HotSpotsCodeMemberRow row = new HotSpotsCodeMemberRow(codeMember.Id, codeMember.FilePath.GetFileName());
                        AddChild(row);
                    }
                    continue;
                }

                // Add cannot hit a duplicate key here because the group keys are already distinct
                // under the same comparer.
                childDirectories.Add(directoryGroup.Key, new HotSpotsDirectoryRow(Id + HotSpotDirectoryIdSeparator + directoryGroup.Key, GetLeafOf(directoryGroup.Key), directoryGroup));
            }
            return childDirectories;
        }

        private string GetRelativeDirectoryFor(ModelCodeMember codeMember, ModelComponent component)
        {
            return codeMember.FilePath.Directory.MakeRelativeTo(component.SnapshotComponent.ProjFilePath.Directory);
        }

        /// <summary>
        /// Drops the last backslash-separated segment and joins the rest with
        /// HotSpotDirectoryIdSeparator. For example, "a\b" gives "a", and "a" gives an empty
        /// string.
        /// </summary>
        private string GetPathParentFor(string path)
        {
            string[] splitFullPath = path.Split('\\');
            return splitFullPath.Take(splitFullPath.Length - 1).JoinAsStrings(HotSpotDirectoryIdSeparator);
        }

        /// <summary>
        /// Returns the last backslash-separated segment, for example "b" from "a\b". A path with no
        /// backslash is returned unchanged.
        /// </summary>
        private string GetLeafOf(string path)
        {
            var splitPath = path.Split('\\');
            return splitPath[splitPath.Length - 1];
        }
    }
}
