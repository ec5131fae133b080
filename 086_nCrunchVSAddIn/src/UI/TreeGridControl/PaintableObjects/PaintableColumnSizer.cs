/*
 * Paints the resize handle between two columns and handles it. Dragging starts a resize of the
 * left and right columns, and a double click auto-sizes the columns. Its cursor is always the
 * horizontal resize arrow.
 */
using System.Windows.Forms;
using System.Drawing;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class PaintableColumnSizer : PaintableColumnObject
    {
        private readonly TreeGridColumn _leftColumn;
        private readonly TreeGridColumn _rightColumn;
        /// <summary>
        /// Keeps the previous click between calls so that a second click can be recognised.
        /// </summary>
        private DoubleClickDetector _detector;

        public override bool Click(int viewX, int viewY, ClickType clickType)
        {
            if (base.Click(viewX, viewY, clickType))
                return true;

            // The base takes right clicks first; only plain clicks can count toward a double
            // click.
            if (_detector.CheckForDoubleClick(viewX, viewY, clickType))
            {
                // Any drag in progress is aborted before the columns are auto-sized.
                _context.TreeGrid.AbortDragDrop();
                _context.TreeGrid.AutoSizeColumns();
                return true;
            }

            return false;
        }

        public override void Paint(Graphics graphics, Palette palette)
        {
            base.Paint(graphics, palette);

            graphics.FillRectangle(palette.Faded90Brush, _context.Dimensions);
            // The handle line is 3 unscaled pixels from the left, as in the cell divider.
            var handleX = _context.Dimensions.Left + 3;
            graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Top, 
                _context.Dimensions.Right, _context.Dimensions.Top);
            graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Bottom, 
                _context.Dimensions.Right, _context.Dimensions.Bottom);
            graphics.DrawLine(palette.Faded75Pen, handleX, _context.Dimensions.Top, 
                handleX, _context.Dimensions.Bottom);
        }

        public override Cursor GetCursor(int viewX, int viewY)
        {
            return Cursors.SizeWE;
        }

        public override IDragOperation BeginDrag(int viewX, int viewY)
        {
            return new ColumnResizeOperation(_leftColumn, _rightColumn);
        }
    }
}
