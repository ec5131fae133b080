/*
 * Exports rows and their descendants as CSV over the visible columns: a header of column titles,
 * then one line per row in depth-first order with parents before children. Collapsed rows are
 * exported too. The first column holds the backslash-joined path of first-column values from the
 * top row down to the row, and the other columns hold the row's own values. Every value is quoted,
 * with embedded quotes doubled.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.MetricsTree;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public static class TreeGridCsvExporter
    {
        public static string ExportTreeListContentToCsv(TreeGrid tree, IList<TreeGridRow> rootRows)
        {
            // Either no rows or no visible columns yields an empty string, not just a header.
            if (!rootRows.Any())
                return string.Empty;

            var output = new StringBuilder();
            var columns = tree.Columns.Where(c => c.IsVisible).ToList();

            if (!columns.Any())
                return string.Empty;

            // Depth counts levels: a row with no children is 1, and a row with only leaf children
            // is 2.
            var maxTreeDepth = rootRows.Max(r => getMaxChildDepthForRow(r));

            writeColumnHeaders(output, columns);

            foreach (var row in rootRows)
                writeRowToCsv(row, output, maxTreeDepth, columns);

            return output.ToString();
        }

        private static void writeColumnHeaders(StringBuilder output, List<TreeGridColumn> columns)
        {
            for (var i = 0; i < columns.Count; i++)
                writeValue(output, columns[i].Title, i == 0);

            output.AppendLine();
        }

        private static void writeRowToCsv(TreeGridRow row, StringBuilder output, int maxTreeDepth, IList<TreeGridColumn> columns)
        {
            var rowPath = getPathFromTopRow(row);
            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex ++ )
            {
                var column = columns[columnIndex];
                var isFirstColumn = columnIndex == 0;
                var isFirstValue = isFirstColumn;

                if (isFirstColumn)
                {
                    var pathBuffer = new StringBuilder();

                    // Joins the path from the top row down, leaving out any levels beyond
                    // maxTreeDepth. For C under B under A, this gives A\B\C.
                    for (var i = 0; i < maxTreeDepth; i ++ )
                    {
                        if (i < rowPath.Count)
                        {
                            if (i > 0)
                                pathBuffer.Append(@"\");
                            pathBuffer.Append(column.GetValue(rowPath[i]));
                        }
                    }
                    writeValue(output, pathBuffer.ToString(), isFirstValue);
                }
                else
                {
                    writeValue(output, column.GetValue(row).ToString(), isFirstValue);
                }
            }
            
            output.AppendLine();

            foreach (var childRow in row.ChildRows)
                writeRowToCsv(childRow, output, maxTreeDepth, columns);
        }

        private static void writeValue(StringBuilder output, string value, bool isFirst)
        {
            if (value == null)
                value = string.Empty;

            // Doubling quotes and wrapping every value in quotes keeps commas and quotes inside a
            // value from splitting it. For example, say "x" becomes "say ""x""".
            value = value.Replace("\"", "\"\"");

            if (!isFirst)
                output.Append(",");

            output.Append("\"" + value + "\"");
        }

        private static IList<TreeGridRow> getPathFromTopRow(TreeGridRow row)
        {
            var result = new List<TreeGridRow>();

            // Walks up through Parent, so the path starts at the outermost ancestor even when that
            // ancestor is not among the exported root rows.
            while (row != null)
            {
                result.Add(row);
                row = row.Parent;
            }

            result.Reverse();
            return result;
        }

        private static int getMaxChildDepthForRow(TreeGridRow row)
        {
            if (!row.ChildRows.Any())
                return 1;

            return row.ChildRows.Max(r => getMaxChildDepthForRow(r)) + 1;
        }
    }
}
