/*
 * Describes one tree grid column: which row property it reads by reflection, how that value
 * becomes display text, and the layout and display flags a grid uses. GetValue formats one row's
 * value, and AutoSizeToFitData measures those values to pick a width.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Columns
{
    [Serializable]
    public class TreeGridColumn
    {
        /// <summary>
        /// Delegates are left out of serialization, so after deserializing this field is null.
        /// </summary>
        [NonSerialized]
        public GetCustomTextFormatDelegate GetCustomTextFormat;

        [SuppressMessage("Microsoft.Reliability", "CA2006:UseSafeHandleToEncapsulateNativeResources")]
        public TreeGridColumn(PropertyInfo property)
        {
            Property = property;
        }

        public delegate TreeGridTextFormat GetCustomTextFormatDelegate(TreeGridRow row);

        public bool IsUsedForFormatting { get; set; }
        public bool IsVisible { get; set; }
        public bool IsCheckbox { get; set; }
        public bool IsRelativeTimeSpan { get; set; }
        public string Title { get; set; }
        public string FormatString { get; set; }
        public int Left { get; set; }
        public int Width { get; set; }
        public int RelativeWidth { get; set; }
        public PropertyInfo Property { get; set; }
        public SortOrder SortOrder { get; set; }
        public PropertyInfo EditorTypeSourceProperty { get; set; }
        public PropertyInfo RendererTypeSourceProperty { get; set; }

        public Type ValueTypeToRenderFor { get; set; }


        /// <summary>
        /// Stores the widest of the data text, the first-column nesting indent and the title in
        /// RelativeWidth; Width itself is not changed.
        /// </summary>
        public void AutoSizeToFitData(TreeGridRowCollection expandedRows, bool isFirst, TreeGrid treeGrid, Palette palette)
        {
            // With no expanded rows the data width is zero.
            int newColumnWidth = expandedRows.ExpandedRows.Select(r => GetValue(r).Measure(treeGrid.Graphics, palette.Font)).DefaultIfEmpty().Max();

            // Text in the first column is drawn after a tree nesting indent, so its TextNesting is
            // added, measured from the first expanded row.
            if (isFirst && expandedRows.ExpandedRows.Count > 0)
                newColumnWidth += new PaintableFirstBodyCell(new GridContext(treeGrid, new Rectangle(0, 0, Width, treeGrid.LineHeight), expandedRows.ExpandedRows[0], this, treeGrid.Palette), 0, 5, true).TextNesting;

            // The title sets a minimum, so a column with short or no data still fits its header.
            newColumnWidth = Math.Max(newColumnWidth, treeGrid.Graphics.MeasureString(Title, treeGrid.Palette.Font).ToSize().Width);

            RelativeWidth = newColumnWidth;
        }

        public FormattedText GetValue(TreeGridRow row)
        {
            var propertyValue = Property.GetValue(row, null);

            if (propertyValue == null)
                return new FormattedText(string.Empty);

            if (propertyValue is FormattedText)
                return (FormattedText)propertyValue;

            if (FormatString != null)
            {
                // A TimeSpan becomes a DateTime with the same ticks so date-time formats apply;
                // e.g. 90 seconds with format HH:mm:ss shows 00:01:30.
                if (propertyValue is TimeSpan)
                    propertyValue = new DateTime(((TimeSpan)propertyValue).Ticks);

                propertyValue = string.Format("{0:" + FormatString + "}", propertyValue);
            }

            // Line breaks are shown as literal \r and \n so a value stays on one grid line.
            return new FormattedText(propertyValue.ToString().Replace("\r", @"\r").Replace("\n", @"\n"));
        }
    }
}
