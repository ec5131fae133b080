/*
 * Lays out one grid column as fixed-width, tab-separated text for export. The constructor sizes
 * sections from the visible rows. An ordinary column gets one section, as wide as its longest
 * value or its title. The first column gets one section per tree depth, so each row's value lands
 * in the section for its depth and the output looks indented. WriteHeader and WriteNodeValue both
 * go through writePaddedValue, which pads the chosen section with the value and every other
 * section with spaces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class ExportableColumn
    {
        private readonly int[] _sectionSizes;
        private readonly TreeGridColumn _column;

        public ExportableColumn(TreeGridColumn column, IList<TreeGridRow> visibleNodes, int treeDepth, bool isFirstColumn)
        {
            _column = column;
            
            if (isFirstColumn == false)
            {
                _sectionSizes = new int[1];
                _sectionSizes[0] = System.Math.Max(getLongestNodeValueLength(visibleNodes), column.Title.Length);
            }
            else
            {
                // For treeDepth 2 this makes three sections. Each is sized only by rows at that
                // depth, and section 0 must also fit the title because the header is always
                // written there.
                _sectionSizes = new int[treeDepth + 1];
                for (var i = 0; i <= treeDepth; i++)
                {
                    var depth = i;
                    var validNodes = visibleNodes.Where(n => n.Depth == depth);
                    _sectionSizes[i] = getLongestNodeValueLength(validNodes);

                    if (i == 0 && _sectionSizes[i] < column.Title.Length)
                        _sectionSizes[i] = column.Title.Length;
                }
            }
        }

        public void WriteHeader(StringBuilder output)
        {
            writePaddedValue(output, 0, _column.Title);
        }

        private int getLongestNodeValueLength(IEnumerable<TreeGridRow> visibleNodes)
        {
            return visibleNodes
                .Max(n => getStringValue(_column.Property.GetValue(n, null)).Length);
        }

        private string getStringValue(object value)
        {
            if (value == null)
                return string.Empty;

            return value.ToString();
        }

        public void WriteNodeValue(StringBuilder output, TreeGridRow row)
        {
            // A row uses its depth as the section index only in the multi-section first column;
            // other columns always write into section 0.
            writePaddedValue(output, _sectionSizes.Length > 1 ? row.Depth : 0, getStringValue(_column.Property.GetValue(row, null)));
        }

        private void writePaddedValue(StringBuilder output, int depth, string value)
        {
            for (var i = 0; i < _sectionSizes.Length; i++)
            {
                if (i == depth)
                    output.Append(value.PadRight(_sectionSizes[i]) + "\t");
                else
                    output.Append(string.Empty.PadRight(_sectionSizes[i]) + "\t");
            }
        }
    }
}
