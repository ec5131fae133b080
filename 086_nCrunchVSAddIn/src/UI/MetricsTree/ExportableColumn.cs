/*
 * Lays out one tree-grid column as fixed-width plain text for export. The first column gets one
 * width slot per tree depth, from 0 to treeDepth, and each row's value goes in the slot for its
 * depth, so the text shows the tree indented. Other columns get a single slot. A slot's width is
 * the longest value string it holds, with the title length as a minimum for slot 0. Every slot is
 * padded to its width and followed by the same separator string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class ExportableColumn
    {
        private readonly int[] _widths;
        private readonly TreeGridColumn _column;

        /// <summary>
        /// Max throws on an empty sequence, so visibleNodes must not be empty. For the first
        /// column, every depth from 0 to treeDepth needs at least one row.
        /// </summary>
        public ExportableColumn(TreeGridColumn column, IList<TreeGridRow> visibleNodes, int treeDepth, bool isFirstColumn)
        {
            _column = column;

            if (!isFirstColumn)
                _widths = new[] { Math.Max(MaxWidthFor(visibleNodes), column.Title.Length) };
            else
            {
                // With treeDepth 2, the title "Name", depth 0 "Solution", depth 1 "Proj" and depth
                // 2 "Test1", the widths are [8, 4, 5].
                _widths = new int[treeDepth + 1];

                for (var i = 0; i <= treeDepth; i++)
                {
                    var currentDepthLevel = i;
                    var nodesAtDepth = visibleNodes.Where(n => n.Depth == currentDepthLevel);
                    _widths[i] = MaxWidthFor(nodesAtDepth);

                    if (i == 0 && _widths[i] < column.Title.Length)
                        _widths[i] = column.Title.Length;
                }
            }
        }

        public void WriteHeader(StringBuilder output)
        {
            // The title goes in slot 0, and any deeper slots are written blank.
            WriteRow(output, 0, _column.Title);
        }

        private int MaxWidthFor(IEnumerable<TreeGridRow> nodes)
        {
            return nodes.Max(MaxWidthFor);
        }

        private string GetStringValue(object o)
        {
            // A null value counts as width 0 and prints as a blank cell.
            if (o == null)
                return string.Empty;

            return o.ToString();
        }

        public void WriteNodeValue(StringBuilder output, TreeGridRow row)
        {
            // A row at depth 1 in the first column writes blank padding for slot 0, its value in
            // slot 1, then blanks for any later slots.
            WriteRow(output, _widths.Length > 1 ? row.Depth : 0, GetStringValue(_column.Property.GetValue(row, null)));
        }

        private void WriteRow(StringBuilder output, int indent, string content)
        {
            for (var i = 0; i < _widths.Length; i++)
            {
                // PadRight never truncates, so a longer value pushes the later slots right.
                if (i == indent)
                    output.Append(content.PadRight(_widths[i]) + u.lz(-950072834));
                else
                    output.Append(string.Empty.PadRight(_widths[i]) + u.lz(-950072834));
            }
        }

        private int MaxWidthFor(TreeGridRow row)
        {
            return GetStringValue(_column.Property.GetValue(row, null)).Length;
        }
    }
}
