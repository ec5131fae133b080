/*
 * Exports the rows reachable through expanded parents as plain text: a header line, then one line
 * per visible row in depth-first order, each ended by CRLF. Visibility and maximum depth are
 * computed first. Each visible column then becomes an ExportableColumn that is given all visible
 * rows and that depth, and it writes its own header and cell text.
 */
using nCrunch.Client.UI.TreeGridControl;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.VSAddIn.UI.MetricsTree;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public static class TreeGridTextExporter
    {
        public static string ExportTreeListContentToText(TreeGrid tree, IList<TreeGridRow> rootRows)
        {
            // Empty input gives an empty string with no header.
            if (!rootRows.Any())
                return string.Empty;

            var text = new StringBuilder();
            var allVisibleRows = getAllVisibleRows(rootRows);
            var treeDepth = getTreeDepth(allVisibleRows);
            var exportableColumns = getExportableColumns(tree.Columns, allVisibleRows, treeDepth);

            writeColumnHeaders(exportableColumns, text);

            foreach (var row in allVisibleRows)
            {
                foreach (var exportableColumn in exportableColumns)
                    exportableColumn.WriteNodeValue(text, row);

                text.Append("\r\n");
            }

            return text.ToString();
        }

        private static void writeColumnHeaders(IList<ExportableColumn> columns, StringBuilder output)
        {
            foreach (var column in columns)
                column.WriteHeader(output);

            output.Append("\r\n");
        }

        private static IList<ExportableColumn> getExportableColumns(IEnumerable<TreeGridColumn> allColumns, IList<TreeGridRow> visibleNodes, int treeDepth)
        {
            var result = new List<ExportableColumn>();

            var isFirst = true;

            foreach (var column in allColumns.Where(c => c.IsVisible))
            {
                // Only the first visible column is flagged as first.
                result.Add(new ExportableColumn(column, visibleNodes, treeDepth, isFirst));
                isFirst = false;
            }
            
            return result;
        }

        private static IList<TreeGridRow> getAllVisibleRows(IList<TreeGridRow> rootRows)
        {
            // Every row is flattened first and then filtered, so rows under any collapsed ancestor
            // are dropped.
            return flattenRows(rootRows).Where(nodeIsVisible).ToList();
        }

        /// <summary>
        /// A row counts as visible when it has no parent, or its parent is expanded and is itself
        /// visible.
        /// </summary>
        private static bool nodeIsVisible(TreeGridRow node)
        {
            return node.Parent == null || (node.Parent.IsExpanded && nodeIsVisible(node.Parent));
        }

        private static IList<TreeGridRow> flattenRows(IEnumerable<TreeGridRow> treeListNodes)
        {
            // Pre-order: each row is added before its children, matching the order in which rows
            // are written.
            var result = new List<TreeGridRow>();

            foreach (var node in treeListNodes)
            {
                result.Add(node);
                
                if (node.ChildRows.Count > 0)
                    result.AddRange(flattenRows(node.ChildRows));
            }

            return result;
        }

        private static int getTreeDepth(IList<TreeGridRow> allVisibleNodes)
        {
            // Uses each row's own Depth, taken over visible rows only, so rows in collapsed
            // branches do not count.
            return allVisibleNodes.Max(n => n.Depth);
        }
    }
}
