/*
 * Builds the metrics subtree for one component. Code members are grouped case-insensitively by
 * their file's directory relative to the project file's directory. Members in the project
 * directory itself become direct children of the component. Each other directory becomes a
 * directory row. Those rows are then linked by parent path, and empty intermediate directory rows
 * are created where a directory has no members of its own, so every chain ends at the component
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
	public class MetricsComponentRow : MetricsTreeRow
	{
		private readonly UIComponent _component;

		public MetricsComponentRow(string id, ISnapshotConfig snapshotConfig, UIComponent component, HashSet<TestName> testsTargetedByFilter)
			: base(id, snapshotConfig)
		{
			Name = component.DteName;

			// This call runs before _component is assigned, so it relies only on Id and
			// _snapshotConfig from the base row.
			addChildren(component, testsTargetedByFilter);

			PrimaryImageIndex = 1;
			_component = component;
		}

		public override object GetContextualObject()
		{
			return _component;
		}

		private void addChildren(UIComponent component, HashSet<TestName> testsTargetedByFilter)
		{
			var directories = getDirectories(component, testsTargetedByFilter);
			var directoryEntries = directories.ToList();

			// An index loop is used because new parent rows are appended while the loop runs and
			// must be linked themselves. With only "a\b\c", the loop creates "a\b", then "a", and
			// "a" attaches to the component.
			for (int i = 0; i < directoryEntries.Count; i++)
			{
				var directoryEntry = directoryEntries[i];
				var parentDirectory = getParentPath(directoryEntry.Key);

				// An empty parent path marks a top-level directory.
				if (parentDirectory.Length == 0)
				{
					directoryEntry.Value.Parent = this;
					ChildRows.Add(directoryEntry.Value);
				}
				else
				{
					// A missing parent is registered in both collections, so siblings reuse it
					// instead of creating duplicates.
					var parentDirectoryRow = directories.TryGet(parentDirectory);
					if (parentDirectoryRow == null)
					{
						parentDirectoryRow = new MetricsDirectoryRow(Id + @"\" + parentDirectory, _snapshotConfig, getDirectoryName(parentDirectory), new UICodeMember[0], testsTargetedByFilter);
						directories[parentDirectory] = parentDirectoryRow;
						directoryEntries.Add(new KeyValuePair<string, MetricsDirectoryRow>(parentDirectory, parentDirectoryRow));
					}

					directoryEntry.Value.Parent = parentDirectoryRow;
					parentDirectoryRow.ChildRows.Add(directoryEntry.Value);
				}
			}
		}

		private Dictionary<string, MetricsDirectoryRow> getDirectories(UIComponent component, HashSet<TestName> testsTargetedByFilter)
		{
			var groupedCodeMembers = component.CodeMembers.GroupBy(c => getComponentRelativePath(c, component), c_=>c_, StringComparer.InvariantCultureIgnoreCase);

			var directories = new Dictionary<string, MetricsDirectoryRow>(StringComparer.InvariantCultureIgnoreCase);

			foreach (var group in groupedCodeMembers)
			{
				// An empty key means the files sit beside the project file.
				if (group.Key.Length == 0)
				{
					foreach (var codeMember in group)
					{
						var codeMemberRow = new MetricsCodeMemberRow(codeMember.Id.ToString(), _snapshotConfig, codeMember, testsTargetedByFilter);

						ChildRows.Add(codeMemberRow);
						codeMemberRow.Parent = this;
					}
				}
				else
				{
					directories.Add(group.Key, new MetricsDirectoryRow(Id+@"\"+group.Key, _snapshotConfig, getDirectoryName(group.Key), group, testsTargetedByFilter));
				}
			}

			return directories;
		}

		private string getComponentRelativePath(UICodeMember codeMember, UIComponent component)
		{
			return codeMember.FilePath.Directory.MakeRelativeTo(component.SnapshotComponent.ProjFilePath.Directory);
		}

		private string getParentPath(string path)
		{
			var parts = path.Split('\\');
			// Drops the last segment, so "a\b\c" gives "a\b" and "a" gives an empty string.
			return parts.Take(parts.Length - 1).JoinAsStrings(@"\");
		}

		private string getDirectoryName(string path)
		{
			// The last segment becomes the row's display name, for example "c" for "a\b\c".
			return path.Split('\\').Last();
		}
	}
}
