/*
 * Describes one tree grid column that is bound by reflection to a row property and carries its
 * layout, sort, formatting and editor metadata. GetValue reads that property from a row and turns
 * it into FormattedText. AutoSizeToFitData measures those values for every expanded row and adds
 * the first column's nesting indent. It then stores the larger of that width and the title width
 * as RelativeWidth.
 */
using nCrunch.Client.UI;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Core;
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Columns
{
	[Serializable]
	public class TreeGridColumn
	{
		[NonSerialized] public GetCustomTextFormatDelegate GetCustomTextFormat;

		public TreeGridColumn(PropertyInfo property)
		{
			Property = property;
		}

		public bool IsUsedForFormatting { get; set; }
		public bool IsVisible { get; set; }
		public bool IsCheckbox { get; set; }
		public bool IsRelativeTimeSpan { get; set; }

		public String Title { get; set; }
		public string FormatString { get; set; }
		public Int32 Left { get; set; }
		public Int32 Width { get; set; }
		public Int32 RelativeWidth { get; set; }
		public PropertyInfo Property { get; set; }
		public SortOrder SortOrder { get; set; }
		public PropertyInfo EditorTypeSourceProperty { get; set; }
		public PropertyInfo RendererTypeSourceProperty { get; set; }
		public Type ValueTypeToRenderFor { get; set; }

		public void AutoSizeToFitData(TreeGridRowCollection expandedRows, bool isFirst, TreeGrid treeGrid, Palette palette)
		{
			// With no expanded rows the data width is zero.
			var dataTextureWidth = expandedRows.ExpandedRows.Select(
				r => GetValue(r).Measure(treeGrid.Graphics, palette.Font)
			).DefaultIfEmpty().Max();

			// Only the first column needs room for the tree nesting indent, which is read from a
			// first body cell built for the first expanded row.
			if (isFirst && expandedRows.ExpandedRows.Count > 0)
			{
				dataTextureWidth += new PaintableObjects.PaintableFirstBodyCell(
					new GridContext(treeGrid, new Rectangle(0, 0, this.Width, treeGrid.LineHeight),
						expandedRows.ExpandedRows[0], this, treeGrid.Palette),
						0, 5, true).TextNesting;
			}

			dataTextureWidth = Math.Max(dataTextureWidth, treeGrid.Graphics.MeasureString(this.Title, treeGrid.Palette.Font).ToSize().Width);
			
			this.RelativeWidth = dataTextureWidth;
		}

		/// <summary>
		/// A null value gives empty text, and a FormattedText value is returned unchanged. With a
		/// FormatString set, a TimeSpan becomes a DateTime of the same ticks so date and time
		/// specifiers apply. For example, 90 seconds with "mm:ss" gives 0001-01-01 00:01:30, which
		/// formats as "01:30".
		/// </summary>
		public FormattedText GetValue(TreeGridRow row)
		{
			var value = Property.GetValue(row, null);
			if (value == null) return new FormattedText(string.Empty);

			if (value is FormattedText) return (FormattedText)value;

			if (FormatString != null)
			{
				if (value is TimeSpan)
					value = new DateTime(((TimeSpan)value).Ticks);
				value = string.Format("{0:" + FormatString + "}", value);
			}

			// Carriage returns and line feeds are shown as escaped \r and \n so that each value
			// stays on one grid line.
			return new FormattedText(
				value.ToString()
					.Replace("\r", "\\r")
					.Replace("\n", "\\n"));
		}

		public delegate TreeGridTextFormat GetCustomTextFormatDelegate(TreeGridRow row);
	}

	public class TreeGridTextFormat
	{
		public Font Font { get; set; }
		public Brush TextBrush { get; set; }
		public Brush BackgroundBrush { get; set; }
	}
}
