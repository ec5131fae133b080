/*
 * Paints the divider between cells in a row: the row background, optional border lines, and the
 * selected-row line at its left edge.
 */
using System.Drawing;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class PaintableCellDivider : PaintableRowObject
    {
        public override void Paint(Graphics graphics, Palette palette)
        {
            drawBackground(graphics, palette, _context.Dimensions);
            base.Paint(graphics, palette);

            if (_context.TreeGrid.DrawCellBorder)
            {
                graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left + 3, _context.Dimensions.Top,
                    _context.Dimensions.Left + 3, _context.Dimensions.Bottom);
                graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Top, _context.Dimensions.Right, _context.Dimensions.Top);
                graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Bottom, _context.Dimensions.Right, _context.Dimensions.Bottom);
            }

            // Drawn last so it sits over the border lines.
            paintRowSelectedLine(graphics, palette, _context.Dimensions.Left);
        }
    }
}
