/*
 * Describes one tree grid column: which row property it shows, plus its layout, sort order,
 * visibility and formatting. GetValue reads that property by reflection and turns it into
 * single-line FormattedText. AutoSizeToFitData sets RelativeWidth from the widest rendered cell,
 * the first column's nesting indent and the title width.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using nCrunch.Client.Model.UI;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Columns
{
	[Serializable]
	public class TreeGridColumn
	{
		public delegate TreeGridTextFormat GetCustomTextFormatDelegate(TreeGridRow row);

		private bool m_usedForFormatting;

		private bool m_isVisible;

		private bool m_isCheckbox;

		private bool m_isRelativeTimeSpan;

		private string m_title;

		private string m_formatString;

		private int m_left;

		private int m_width;

		private int m_relativeWidth;

		private PropertyInfo m_property;

		private SortOrder m_sortOrder;

		private PropertyInfo m_editorTypeSourceProperty;

		private PropertyInfo m_rendererTypeSourceProperty;

		private Type m_valueTypeToRenderFor;

		/// <summary>
		/// Not serialized, so a deserialized column has no callback until one is assigned.
		/// </summary>
		[NonSerialized]
		public GetCustomTextFormatDelegate GetCustomTextFormat;

		public bool IsUsedForFormatting
		{
			get
			{
				return m_usedForFormatting;
			}
			set
			{
				m_usedForFormatting = value;
			}
		}

		public bool IsVisible
		{
			get
			{
				return m_isVisible;
			}
			set
			{
				m_isVisible = value;
			}
		}

		public bool IsCheckbox
		{
			get
			{
				return m_isCheckbox;
			}
			set
			{
				m_isCheckbox = value;
			}
		}

		public bool IsRelativeTimeSpan
		{
			get
			{
				return m_isRelativeTimeSpan;
			}
			set
			{
				m_isRelativeTimeSpan = value;
			}
		}

		public string Title
		{
			get
			{
				return m_title;
			}
			set
			{
				m_title = value;
			}
		}

		public string FormatString
		{
			get
			{
				return m_formatString;
			}
			set
			{
				m_formatString = value;
			}
		}

		public int Left
		{
			get
			{
				return m_left;
			}
			set
			{
				m_left = value;
			}
		}

		public int Width
		{
			get
			{
				return m_width;
			}
			set
			{
				m_width = value;
			}
		}

		public int RelativeWidth
		{
			get
			{
				return m_relativeWidth;
			}
			set
			{
				m_relativeWidth = value;
			}
		}

		public PropertyInfo Property
		{
			get
			{
				return m_property;
			}
			set
			{
				m_property = value;
			}
		}

		public SortOrder SortOrder
		{
			get
			{
				return m_sortOrder;
			}
			set
			{
				m_sortOrder = value;
			}
		}

		public PropertyInfo EditorTypeSourceProperty
		{
			get
			{
				return m_editorTypeSourceProperty;
			}
			set
			{
				m_editorTypeSourceProperty = value;
			}
		}

		public PropertyInfo RendererTypeSourceProperty
		{
			get
			{
				return m_rendererTypeSourceProperty;
			}
			set
			{
				m_rendererTypeSourceProperty = value;
			}
		}

		public Type ValueTypeToRenderFor
		{
			get
			{
				return m_valueTypeToRenderFor;
			}
			set
			{
				m_valueTypeToRenderFor = value;
			}
		}

		public TreeGridColumn(PropertyInfo property)
		{
			Property = property;
		}

		public void AutoSizeToFitData(TreeGridRowCollection expandedRows, bool isFirst, TreeGrid treeGrid, Palette palette)
		{
			// With no expanded rows the data width is zero.
			int val = expandedRows.ExpandedRows.Select((TreeGridRow x) => ((PaintableObject)new PaintableBodyCell(new GridContext(treeGrid, new Rectangle(0, 0, Width, treeGrid.LineHeight), x, this, treeGrid.Palette))).MinimumContentWidth).DefaultIfEmpty().Max();
			// Only the first column adds nesting, measured on the first expanded row.
			if (isFirst && expandedRows.ExpandedRows.Count > 0)
			{
				val += new PaintableFirstBodyCell(new GridContext(treeGrid, new Rectangle(0, 0, Width, treeGrid.LineHeight), expandedRows.ExpandedRows[0], this, treeGrid.Palette), 0, 5, drawExpanders: true).TextNesting;
			}
			// The title's rendered width is a lower bound, so the column never sizes below its
			// header text.
			val = Math.Max(val, treeGrid.Graphics.MeasureString(Title, treeGrid.Palette.Font).ToSize().Width);
			// The result goes to RelativeWidth, and Width itself is left unchanged.
			RelativeWidth = val;
		}

		public FormattedText GetValue(TreeGridRow row)
		{
			object obj = Property.GetValue(row, null);
			// A null property value shows as empty text.
			if (obj == null)
			{
				return new FormattedText(string.Empty);
			}
			if (obj is FormattedText)
			{
				return (FormattedText)obj;
			}
			if (FormatString != null)
			{
				// A TimeSpan becomes a DateTime with the same ticks, so date-time patterns apply:
				// 90 seconds with mm:ss gives 01:30.
				if (obj is TimeSpan)
				{
					obj = new DateTime(((TimeSpan)obj).Ticks);
				}
				obj = string.Format("{0:" + FormatString + "}", obj);
			}
			// Carriage returns are removed and line feeds become spaces, so "a\r\nb" shows as "a
			// b".
			return new FormattedText(obj.ToString().Replace("\r", string.Empty).Replace("\n", " "));
		}
	}
}
