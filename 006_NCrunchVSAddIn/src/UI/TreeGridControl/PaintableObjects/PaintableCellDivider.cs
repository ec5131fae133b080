/*
 * Paints a narrow strip at the left of the given area, with its background, child objects, an
 * optional border outline and the selected-row marker.
 */
using System.Drawing;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class PaintableCellDivider : PaintableRowObject
    {
        /// <summary>
        /// The width is a fixed 4 pixels and is not passed through Scale.
        /// </summary>
        public PaintableCellDivider(GridContext context)
            : base(context.RespecifyDimensions(new Rectangle(context.Dimensions.Left, context.Dimensions.Top, 4, context.Dimensions.Height)))
        {
        }

        public override void Paint(Graphics graphics, Palette palette)
        {
            drawBackground(graphics, palette, _context.Dimensions);
            base.Paint(graphics, palette);

            if (_context.TreeGrid.DrawCellBorder)
            {
                // The vertical line sits on the strip's right-most pixel column (Left + 3),
                // followed by the top and bottom edges across its width.
                graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left + 3, _context.Dimensions.Top, _context.Dimensions.Left + 3, _context.Dimensions.Bottom);
                graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Top, _context.Dimensions.Right, _context.Dimensions.Top);
                graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Bottom, _context.Dimensions.Right, _context.Dimensions.Bottom);
            }

            // This is drawn last, so it stays on top of the border lines.
            paintRowSelectedLine(graphics, palette, _context.Dimensions.Left);
        }
    }
}
