/*
 * Paints a column header and handles its interactions: the title cut to fit beside a
 * sort-direction arrow, a hand cursor, dragging to move the column, and clicks that cycle the sort
 * order. A plain click passes false and a shift-click passes true to AdjustSortOrder, along with
 * the next order in the None, Ascending, Descending cycle. When the grid does not allow column
 * actions, clicks fall back to the base handling and no drag starts.
 */
using System.Windows.Forms;
using System.Drawing;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class PaintableColumnHeader : PaintableColumnObject
    {
        private readonly ConstrainedText _constrainedText;

        public PaintableColumnHeader(GridContext context) : base(context)
        {
            // The title is cut to the width left of the sort arrow.
            _constrainedText = new ConstrainedText(_context.TreeGrid.Graphics, new Client.UI.FormattedText(context.Column.Title), context.Dimensions.Width - context.Scale(9), context.Palette.Font);
        }

        public override void Paint(Graphics graphics, Palette palette)
        {
            base.Paint(graphics, palette);

            // Filled after base.Paint, so this fill covers whatever the base drew within the
            // header.
            graphics.FillRectangle(palette.Faded90Brush, _context.Dimensions);
            graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Top, _context.Dimensions.Right, _context.Dimensions.Top);
            graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Bottom, _context.Dimensions.Right, _context.Dimensions.Bottom);
            graphics.DrawString(_constrainedText.Text.ToString(), palette.Font, palette.ForegroundBrush, _context.Dimensions.Left, _context.Dimensions.Top + _context.Scale(3));

            // The arrow sits in a 6 by 6 scaled box 9 pixels in from the right edge, matching the
            // 9 pixels kept free of title text. For example, at scale 1 with Right at 100, it
            // spans x 91 to 97 and y Top+7 to Top+13.
            var arrowTop = _context.Dimensions.Top + _context.Scale(7);
            var arrowBottom = _context.Dimensions.Top + _context.Scale(13);
            var arrowLeft = _context.Dimensions.Right - _context.Scale(9);
            var arrowRight = arrowLeft + _context.Scale(6);
            var arrowMiddle = arrowLeft + _context.Scale(3);

            // Descending points down: two top corners, with the tip at the bottom middle.
            if (_context.Column.SortOrder == SortOrder.Descending)
            {
                graphics.FillPolygon(palette.ForegroundBrush, new[]
                {
                    new Point(arrowLeft, arrowTop), 
                    new Point(arrowMiddle, arrowBottom), 
                    new Point(arrowRight, arrowTop), 
                });
            }
            else if (_context.Column.SortOrder == SortOrder.Ascending)
            {
                // Ascending points up; None draws no arrow.
                graphics.FillPolygon(palette.ForegroundBrush, new[]
                {
                    new Point(arrowLeft, arrowBottom), 
                    new Point(arrowMiddle, arrowTop), 
                    new Point(arrowRight, arrowBottom), 
                });
            }
        }

        public override Cursor GetCursor(int viewX, int viewY)
        {
            // The hand cursor advertises the click and drag actions only when they are allowed.
            return _context.TreeGrid.AllowColumnActions ? Cursors.Hand : Cursors.Default;
        }

        public override IDragOperation BeginDrag(int viewX, int viewY)
        {
            // Returning null means no drag starts.
            return _context.TreeGrid.AllowColumnActions ? new ColumnDragOperation(_context.Column) : null;
        }

        public override bool Click(int viewX, int viewY, ClickType clickType)
        {
            // Without column actions, the base class handles every click type.
            if (!_context.TreeGrid.AllowColumnActions)
                return base.Click(viewX, viewY, clickType);

            // The bool argument separates a plain click from a shift-click; both request the next
            // sort order.
            if (clickType == ClickType.Click)
                _context.TreeGrid.AdjustSortOrder(_context.Column, false, toggleSortOrder(_context.Column.SortOrder));
            else if (clickType == ClickType.ShiftClick)
                _context.TreeGrid.AdjustSortOrder(_context.Column, true, toggleSortOrder(_context.Column.SortOrder));
            else
                return base.Click(viewX, viewY, clickType);

            // Other click types, such as a right click, have already gone to the base class.
            return true;
        }

        /// <summary>
        /// Moves None to Ascending, Ascending to Descending, and Descending back to None.
        /// </summary>
        private SortOrder toggleSortOrder(SortOrder sortOrder)
        {
            if (sortOrder == SortOrder.None)
                return SortOrder.Ascending;

            if (sortOrder == SortOrder.Ascending)
                return SortOrder.Descending;

            return SortOrder.None;
        }
    }
}
