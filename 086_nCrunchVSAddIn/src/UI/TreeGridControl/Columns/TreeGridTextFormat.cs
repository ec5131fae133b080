/*
 * Holds a font, a text brush and a background brush, and is the type a column's
 * GetCustomTextFormat delegate returns for a row.
 */
using System.Drawing;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Columns
{
	public class TreeGridTextFormat
	{
		private Font font;

		private Brush textBrush;

		private Brush backgroundBrush;

		public Font Font
		{
			get
			{
				return font;
			}
			set
			{
				font = value;
			}
		}

		public Brush TextBrush
		{
			get
			{
				return textBrush;
			}
			set
			{
				textBrush = value;
			}
		}

		public Brush BackgroundBrush
		{
			get
			{
				return backgroundBrush;
			}
			set
			{
				backgroundBrush = value;
			}
		}
	}
}
