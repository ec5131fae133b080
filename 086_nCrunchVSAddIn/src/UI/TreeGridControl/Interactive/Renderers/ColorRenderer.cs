/*
 * Paints a colour cell as a filled swatch with a foreground-colour outline, inset from the cell
 * edges. A null value paints nothing.
 */
using System.Drawing;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Renderers
{
    public class ColorRenderer : TreeGridValueRenderer
    {
        public override void Paint(Graphics graphics, Palette palette)
        {
		    if (_value == null)
		        return;
			
            // Converts the stored LightweightColor through its ARGB integer into a drawing colour.
            Color color = Color.FromArgb(((LightweightColor)_value).ToArgb());

            int inset = _context.Scale(4);

            // The inset applies on every side: a 100×24 cell at scale 1 gives a 92×16 swatch that
            // starts 4 pixels in from the left and top.
            Rectangle colorRect = new Rectangle(_context.Dimensions.Left + inset, _context.Dimensions.Top + inset, _context.Dimensions.Width - inset * 2, _context.Dimensions.Height - inset * 2);
            graphics.FillRectangle(new SolidBrush(color), colorRect);
            graphics.DrawRectangle(palette.ForegroundPen, colorRect);
        }
    }
}
