/*
 * Paints a colour swatch by converting the LightweightColor through its ARGB value. The swatch is
 * a filled rectangle, inset on every side and outlined with the foreground pen. A null value
 * paints nothing.
 */
using System.Drawing;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers
{
	public class ColorRenderer : TreeGridValueRenderer
	{
		public override void Paint(Graphics graphics, Palette palette)
		{
			if (_value != null)
			{
				Color color = Color.FromArgb(((LightweightColor)_value).ToArgb());
				int inset = _context.Scale(4);
				// Example: if Scale(4) returns 4, a 100 by 20 cell gets a 92 by 12 swatch.
				Rectangle rectangle = new Rectangle(_context.Dimensions.Left + inset, _context.Dimensions.Top + inset, _context.Dimensions.Width - inset * 2, _context.Dimensions.Height - inset * 2);
				graphics.FillRectangle(new SolidBrush(color), rectangle);
				graphics.DrawRectangle(palette.ForegroundPen, rectangle);
			}
		}
	}
}
