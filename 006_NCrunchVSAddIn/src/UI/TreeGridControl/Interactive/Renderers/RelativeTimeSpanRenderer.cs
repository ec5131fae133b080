/*
 * Paints a timing value as a millisecond figure followed by a horizontal bar whose length shows
 * the value's Percentage. The colours, brush and measured text are computed on the first paint and
 * cached in fields. Later paints reuse them without reading the value or palette again. The
 * factory builds a new renderer for each call.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers
{
	public class RelativeTimeSpanRenderer : TreeGridValueRenderer
	{
		private ConstrainedText _text;

		private RelativeTimeSpan _relativeTimeSpan;

		private int _offSetLength;

		private Brush _brush;

		private Color _startColor;

		private Color _endColor;

		public override void Paint(Graphics graphics, Palette palette)
		{
			if (_value == null)
			{
				return;
			}
			// _text also serves as the flag that the one-time setup has run.
			if (_text == null)
			{
				// A column may supply a text format for each row, and its brush overrides the
				// palette's.
				VSAddIn.UI.TreeGridControl.Columns.TreeGridTextFormat treeGridTextFormat = _context.Column?.GetCustomTextFormat?.Invoke(_context.Row);
				if (treeGridTextFormat?.TextBrush != null)
				{
					_brush = treeGridTextFormat.TextBrush;
					if (_brush is SolidBrush solidBrush)
					{
						// With a solid custom brush, the bar fades from the colour tinted toward
						// the background with Tint at 70 to the colour itself. Other brush kinds
						// fall back to two grey shades.
						LightweightColor lightweightColor = new LightweightColor(solidBrush.Color.ToArgb());
						_startColor = Color.FromArgb(lightweightColor.Tint(palette.Background, 70).ToArgb());
						_endColor = solidBrush.Color;
					}
					else
					{
						_startColor = Color.Gray;
						_endColor = Color.LightGray;
					}
				}
				else
				{
					_startColor = _context.Palette.StartGradientColor;
					_endColor = _context.Palette.EndGradientColor;
					_brush = _context.Palette.ForegroundBrush;
				}
				_relativeTimeSpan = (RelativeTimeSpan)_value;
				_text = new ConstrainedText(graphics, new FormattedText(_relativeTimeSpan.CurrentDuration.ToString("N0")).WithSize(8f).WithText("ms"), _context.Dimensions.Width, palette.Font);
				// The overall duration is measured only for its width. That width is the offset
				// where the bar starts.
				_offSetLength = new ConstrainedText(graphics, new FormattedText(_relativeTimeSpan.OverallDuration.ToString("N0")).WithSize(8f).WithText("ms"), _context.Dimensions.Width, palette.Font).TextLength;
				if (_text.IsTruncated)
				{
					// The tooltip holds the unformatted current duration.
					ToolTip = _relativeTimeSpan.CurrentDuration.ToString() + " ms";
				}
			}
			int inset = _context.Scale(4);
			// The bar is drawn only when the text fits and more than 10 scaled units remain after
			// the reserved text width. Otherwise only the number is drawn.
			if (!_text.IsTruncated && _context.Dimensions.Width - _offSetLength > _context.Scale(10))
			{
				_text.Text.Draw(graphics, _brush, palette.Font, _context.Dimensions.Left, _context.Dimensions.Top + inset, palette.Background);
				int barHeight = _context.Dimensions.Height - inset * 3;
				Rectangle rec = new Rectangle(_context.Dimensions.Left + inset + _offSetLength, _context.Dimensions.Top + (_context.Dimensions.Height - barHeight) / 2, _context.Dimensions.Width - inset * 2 - _offSetLength, barHeight);
				// This rectangle runs from the text offset to the right edge of the cell and sets
				// the gradient's extent, so the colour at a point does not depend on the bar's
				// length.
				Rectangle rect = new Rectangle(_context.Dimensions.Left + _offSetLength, _context.Dimensions.Top, _context.Dimensions.Width - _offSetLength, _context.Dimensions.Height);
				int barWidth = (int)(rec.Width * _relativeTimeSpan.Percentage);
				// Example: a 200-pixel bar area with Percentage 0.25 fills 50 pixels. A width of
				// zero is raised to 1 so that a sliver always shows.
				Rectangle rect2 = new Rectangle(rec.X, rec.Y, (barWidth == 0) ? 1 : barWidth, rec.Height);
				LinearGradientBrush brush = new LinearGradientBrush(rect, _startColor, _endColor, LinearGradientMode.Horizontal);
				graphics.FillRectangle(brush, rect2);
			}
			else
			{
				_text.Text.Draw(graphics, _brush, palette.Font, _context.Dimensions.Left, _context.Dimensions.Top + inset, palette.Background);
			}
		}
	}
}
