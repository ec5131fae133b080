/*
 * Turns nested storage details into tree-grid rows for the storage inspector, one row per detail,
 * whose property attributes give each column's title, width and whether it starts hidden.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.IO;
using nCrunch.Core.RuntimeDataInspection.Storage;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	[Serializable]
	public class RdiStorageInspectionRow : TreeGridRow
	{
		/// <summary>
		/// Recurses depth first over ChildRows, so the rows keep the input's order and nesting; an
		/// empty list gives an empty result. For example, two top-level details, the first with one
		/// child, give two rows, the first holding one child row.
		/// </summary>
		public static List<TreeGridRow> CreateFromInspectableStorageDetails(IList<RdiInspectableStorageDetails> allDetails)
		{
			List<TreeGridRow> results = new List<TreeGridRow>();

			foreach (var item in allDetails)
			{
				RdiStorageInspectionRow row = new RdiStorageInspectionRow(item.Path, item.Name)
				{
					SizeInMB = item.SizeInMB,
					IsInUse = item.IsInUse,
					LastUpdated = item.LastUpdated,
					ComputerName = item.ComputerName,
					ClientSolutionPath = item.ClientSolutionPath,
					SolutionId = item.SolutionId
				};

				foreach(var childRow in CreateFromInspectableStorageDetails(item.ChildRows))
					row.AddChild(childRow);

				results.Add(row);
			}

			return results;
		}

		/// <summary>
		/// The base row receives the path's text, the same text ToString returns.
		/// </summary>
		public RdiStorageInspectionRow(DirectoryPath path, string name)
			: base(path.ToString())
		{
			Path = path;
			Name = name;
		}

		[DisplayAsString(400), Title("Name")]
		public string Name { get; }

		/// <summary>
		/// The N0 format shows a whole number with group separators, so 12345 appears as 12,345 in
		/// an English culture.
		/// </summary>
		[DisplayAsString(80, format: "N0"), Title("Size (MB)")]
		public long SizeInMB { get; set; }

		[DisplayAsString(60), Title("In Use")]
		public RdiStorageInspectionRowInUseStatus IsInUse { get; set; }

		[DisplayAsString(100), Title("Last Updated")]
		public DateTime? LastUpdated { get; set; }

		[DisplayAsString(400), Title("Path")]
		public DirectoryPath Path { get; }

		/// <summary>
		/// This column and the two that follow are hidden until the user chooses to show them.
		/// </summary>
		[DisplayAsString(150), Title("Machine"), InvisibleByDefault]
		public string ComputerName { get; set; }

		[DisplayAsString(400), Title("Solution Path"), InvisibleByDefault]
		public FilePath ClientSolutionPath { get; set; }

		[DisplayAsString(150), Title("Solution ID"), InvisibleByDefault]
		public string SolutionId { get; set; }

		public override string ToString()
		{
			return Path.ToString();
		}
	}
}
