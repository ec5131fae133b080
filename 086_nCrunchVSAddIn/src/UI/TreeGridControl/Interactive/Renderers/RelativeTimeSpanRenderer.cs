/*
 * Paints a relative time span cell as a duration label followed by a progress bar. The first paint
 * with a value works out the text brush and gradient colours from the column's custom format or
 * the palette, reads the span, and measures the current and overall durations. These results are
 * cached in fields and reused on later paints. Each paint then draws the label and a bar whose
 * length follows the span's percentage, or only the label when space is short.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

using nCrunch.Client.Model.UI;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers
{
	public class RelativeTimeSpanRenderer : TreeGridValueRenderer
	{
		/// <summary>
		/// Stays null until the first paint with a value. Its null state also marks that the colour
		/// and size cache has not been filled yet.
		/// </summary>
		private ConstrainedText _constrainedDuration;
		private RelativeTimeSpan _current;
		/// <summary>
		/// Width of the overall duration text, used as the space reserved for the label. The bar's
		/// start therefore does not shift as the current duration's text changes.
		/// </summary>
		private int _relativeTextLength;
		private Brush _textBrush;
		private Color _startColour;
		private Color _endColour;

		public override void Paint(Graphics graphics, Palette palette)
		{
		    if (_value == null)
                return;

            if (_constrainedDuration == null)
            {
                TreeGridTextFormat textFormat = _context.Column?.GetCustomTextFormat?.Invoke(_context.Row);
                Brush customBrush = textFormat?.TextBrush;
                SolidBrush customSolidBrush = customBrush as SolidBrush;

                if (customBrush != null)
                {
                    _textBrush = textFormat.TextBrush;

                    // With a solid custom brush, the gradient runs from that colour tinted 70
                    // toward the background up to the brush colour itself. Other brush types fall
                    // back to two fixed greys.
                    if (customSolidBrush != null)
                    {
                        Color c = customSolidBrush.Color;
                        var basicColour = new LightweightColor(c.ToArgb());
                        var darkenedColour = basicColour.Tint(palette.Background, 70);
                        _startColour = Color.FromArgb(darkenedColour.ToArgb());
                        _endColour = customSolidBrush.Color;
                    }
                    else
                    {
                        _startColour = Color.Gray;
                        _endColour = Color.LightGray;
                    }
                }
                else
                {
                    _startColour = _context.Palette.StartGradientColor;
                    _endColour = _context.Palette.EndGradientColor;
                    _textBrush = _context.Palette.ForegroundBrush;
                }

                _current = (RelativeTimeSpan) _value;

                // The format shows minutes, seconds and hundredths: 1 minute 23.45 seconds becomes
                // "01:23,45".
                _constrainedDuration = new ConstrainedText(graphics, new FormattedText(_current.CurrentDuration.ToString(@"mm\:ss\,ff")).WithSize(8f).WithText("..."), _context.Dimensions.Width, palette.Font);
                _relativeTextLength = new ConstrainedText(graphics, new FormattedText(_current.OverallDuration.ToString(@"mm\:ss\,ff")).WithSize(8f).WithText("..."), _context.Dimensions.Width, palette.Font).TextLength;

                if (_constrainedDuration.IsTruncated)
                    ToolTip = _current.CurrentDuration + " of ";
            }
		    
			int inlineControlInset = _context.Scale(4);

			// The bar is drawn only if the label fits and more than 10 scaled pixels remain after
			// the reserved label width. For example, a 120-pixel cell with a 60-pixel label leaves
			// 60, so the bar shows.
			if (!_constrainedDuration.IsTruncated && _context.Dimensions.Width - _relativeTextLength > _context.Scale(10))
			{
				_constrainedDuration.Text.Draw(graphics, _textBrush, palette.Font, _context.Dimensions.Left, _context.Dimensions.Top + inlineControlInset, palette.Background);

                int height = _context.Dimensions.Height - inlineControlInset * 3;

                // overallRectangle is the full bar track. gradientRectangle covers the whole area
                // right of the label, so the gradient is fixed to the track and a partial fill
                // shows only its first part.
                var overallRectangle = new Rectangle(_context.Dimensions.Left + inlineControlInset + _relativeTextLength, _context.Dimensions.Top + (_context.Dimensions.Height - height) / 2, _context.Dimensions.Width - inlineControlInset * 2 - _relativeTextLength, height);
                var gradientRectangle = new Rectangle(_context.Dimensions.Left + _relativeTextLength, _context.Dimensions.Top, _context.Dimensions.Width - _relativeTextLength, _context.Dimensions.Height);

				// The fill width is the track width times Percentage: 0.25 of 200 gives 50. A zero
				// result is raised to 1 so a sliver always shows.
				int width = (int) (overallRectangle.Width*_current.Percentage);
                var currentRectangle = new Rectangle(overallRectangle.X, overallRectangle.Y, width == 0 ? 1 : width, overallRectangle.Height);

				var gradientBrush = new LinearGradientBrush(gradientRectangle, _startColour, _endColour, LinearGradientMode.Horizontal);

                graphics.FillRectangle(gradientBrush, currentRectangle);
            }
            else
            {
                // Without room for a bar, only the duration label is drawn.
                _constrainedDuration.Text.Draw(graphics, _textBrush, palette.Font, _context.Dimensions.Left, _context.Dimensions.Top + inlineControlInset, palette.Background);
            }
		}
	}
}
