/*
 * Renders the visible rows of a DevExpress TreeList as text: one header line, then one line per
 * node in on-screen order. Nodes are walked depth-first, descending only into expanded parents,
 * and each set of siblings is ordered by the list's active sort columns. Visible columns are
 * written in VisibleIndex order, and each ExportableColumn is built from the full node list and
 * its deepest level before any text is written.
 */
namespace nCrunch.VSAddIn.UI.MetricsTree
{
	using System.Linq;
	using System.Collections.Generic;
	using System.Text;
	using System.Windows.Forms;

	using DevExpress.XtraTreeList;
	using DevExpress.XtraTreeList.Columns;
	using DevExpress.XtraTreeList.Nodes;
	using System;

	static public class TreeListTextExporter
	{
		static public string ExportTreeListContentToText(TreeList treeList)
		{
			// An empty list yields an empty string, which also keeps GetMaximumDepth from calling
			// Max on no nodes.
			if (treeList.Nodes.Count == 0)
				return String.Empty;

			StringBuilder exportedContent = new StringBuilder();

			IList<TreeListNode> enumeratedNodes = GetEnumeratedNodes(treeList);

			int maximumDepth = GetMaximumDepth(enumeratedNodes);

			IList<ExportableColumn> exportableColumns = GetExportableColumns(treeList.Columns.Cast<TreeListColumn>(), enumeratedNodes, maximumDepth);

			WriteColumHeaders(exportableColumns, exportedContent);

			foreach (TreeListNode node in enumeratedNodes)
			{
				foreach (ExportableColumn column in exportableColumns)
					column.WriteNodeValue(exportedContent, node);

				exportedContent.Append(Environment.NewLine);
			}

			return exportedContent.ToString();
		}

		private static void WriteColumHeaders(IList<ExportableColumn> exportableColumns, StringBuilder exportedContent)
		{
			foreach (ExportableColumn exportableColumn in exportableColumns)
				exportableColumn.WriteHeader(exportedContent);
			exportedContent.Append(Environment.NewLine);
		}

		private static IList<ExportableColumn> GetExportableColumns(IEnumerable<TreeListColumn> columns, IList<TreeListNode> enumeratedNodes, int maximumDepth)
		{
			List<ExportableColumn> exportableColumns = new List<ExportableColumn>();
			foreach (TreeListColumn column in columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex))
			{
				exportableColumns.Add(new ExportableColumn(column, enumeratedNodes, maximumDepth));
			}
			return exportableColumns;
		}

		private static IList<TreeListNode> GetEnumeratedNodes(TreeList treeList)
		{
			TreeListColumn[] sortedColumns = GetSortedColumns(treeList);
			// Children of collapsed parents are not walked, so only visible nodes are collected.
			return GetExpandedChildNodes(sortedColumns, AllTopLevel(sortedColumns, treeList.Nodes)).Where(n => (n.ParentNode == null) || (n.ParentNode.Expanded)).ToList();
		}


		static private TreeListColumn[] GetSortedColumns(TreeList treeList)
		{
			List<TreeListColumn> result = new List<TreeListColumn>();

			// Collects visible columns with sort indices 0, 1, 2 and so on, stopping at the first
			// missing level: sort indices 0 and 2 yield only the column at 0.
			for (int sortLevel = 0; ; sortLevel++)
			{
				TreeListColumn sortedColumn = treeList.Columns.Cast<TreeListColumn>().FirstOrDefault(c => (c.Visible && (c.SortIndex == sortLevel) && (c.SortOrder != SortOrder.None)));
				if (sortedColumn == null)
					break;
				result.Add(sortedColumn);
			}

			return result.ToArray();
		}

		static private IList<TreeListNode> GetExpandedChildNodes(TreeListColumn[] sortedColumns, IEnumerable<TreeListNode> parents)
		{
			List<TreeListNode> collectedNodes = new List<TreeListNode>();
			foreach (TreeListNode parentNode in parents)
			{
				// The parent is added before its children, so the list reads top to bottom as the
				// tree is shown.
				collectedNodes.Add(parentNode);
				
				if (!parentNode.HasChildren || !parentNode.Expanded)
					continue;

				collectedNodes.AddRange(GetExpandedChildNodes(sortedColumns, AllTopLevel(sortedColumns, parentNode.Nodes)));
			}
			return collectedNodes;
		}

		private static IEnumerable<TreeListNode> AllTopLevel(TreeListColumn[] sortedColumns, TreeListNodes nodes)
		{
			// OrderBy is stable, so with no sort columns the comparer returns 0 for every pair and
			// siblings keep their original order.
			IEnumerable<TreeListNode> sortedNodes = nodes.Cast<TreeListNode>().OrderBy(n => n, new NodeSorter(sortedColumns));
			return sortedNodes;
		}

		private sealed class NodeSorter : IComparer<TreeListNode>
		{
			private readonly TreeListColumn[] _sortedColumns;

			public NodeSorter(TreeListColumn[] sortedColumns)
			{
				_sortedColumns = sortedColumns;
			}

			public int Compare(TreeListNode x, TreeListNode y)
			{
				// Columns are tried in sort priority order; the first one whose values differ
				// decides.
				for(int columnIndex = 0; columnIndex < _sortedColumns.Length; columnIndex++)
				{
					int compareResult = 0;

					object xValue = x.GetValue(_sortedColumns[columnIndex].AbsoluteIndex);
					object yValue = y.GetValue(_sortedColumns[columnIndex].AbsoluteIndex);
					// Values that are not comparable only count as equal when they are the same
					// reference; otherwise x sorts first (last when descending), whichever way round
					// the pair is given.
					if (xValue is IComparable)
						compareResult = ((IComparable)xValue).CompareTo(yValue);
					else
						compareResult = (xValue == yValue) ? 0 : -1;

					if (compareResult != 0)
						return (_sortedColumns[columnIndex].SortOrder == SortOrder.Descending) ? -Math.Sign(compareResult) : compareResult;
				}
				return 0;
			}
		}

		static private int GetMaximumDepth(IList<TreeListNode> nodes)
		{
			// The deepest Level among the collected nodes, which are only those shown under
			// expanded parents.
			return nodes.Max(node => node.Level);
		}
	}
}
