/*
 * Adds row behaviour shared by grid cells. The constructor takes font and text brush from the
 * palette, and a column's custom text format can override each of these and the background brush
 * separately. Click turns pointer clicks into selection and focus changes on the owning TreeGrid
 * once children have declined them, and double-click toggles row expansion. Drawing helpers fill
 * the background and draw borders and focus lines, reading the grid's focused and selected rows at
 * paint time.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    using System.Drawing;
    using nCrunch.Client.UI.TreeGridControl;
    using VSAddIn.UI.TreeGridControl.Columns;

    public abstract class PaintableRowObject : PaintableObject
    {
        protected Brush _brush;
        /// <summary>
        /// Null unless a custom format supplies one; drawBackground uses it only when the row is
        /// neither focused nor selected with highlighting on.
        /// </summary>
        protected Brush _backgroundBrush;
        protected Font _font;

        protected PaintableRowObject(GridContext context) : base(context)
        {
            _font = _context.Palette.Font;
            _brush = _context.Palette.ForegroundBrush;

            // The column may be null, and a custom format may be absent, return null or leave
            // members null; any null keeps the palette default.
            if (_context.Column != null)
            {
                if (_context.Column.GetCustomTextFormat != null)
                {
                    var customTextFormat = _context.Column.GetCustomTextFormat(_context.Row);

                    if (customTextFormat != null)
                    {
                        if (customTextFormat.Font != null)
                        {
                            _font = customTextFormat.Font;
                        }

                        if (customTextFormat.TextBrush != null)
                        {
                            _brush = customTextFormat.TextBrush;
                        }

                        if (customTextFormat.BackgroundBrush != null)
                        {
                            _backgroundBrush = customTextFormat.BackgroundBrush;
                        }
                    }
                }
            }
        }

        public override bool Click(int viewX, int viewY, ClickType clickType)
        {
            // A child that handles the click wins, and selection and focus stay unchanged.
            if (base.Click(viewX, viewY, clickType))
            {
                return true;
            }

            if (clickType == ClickType.ControlClick)
            {
                // An empty selection is seeded with the currently focused row, so a control click
                // keeps the earlier focused row selected alongside the new one.
                if (_context.TreeGrid.SelectedRows.Count == 0)
                {
                    _context.TreeGrid.SelectedRows.Add(_context.TreeGrid.FocusedRow);
                }

                // Control click toggles this row's membership in the selection.
                if (_context.TreeGrid.SelectedRows.Contains(_context.Row))
                {
                    _context.TreeGrid.SelectedRows.Remove(_context.Row);
                }
                else
                {
                    _context.TreeGrid.SelectedRows.Add(_context.Row);
                }
            }
            else if (clickType == ClickType.ShiftClick)
            {
                // The range starts at the row focused before this click; focus moves only
                // afterwards, so this order must be kept.
                _context.TreeGrid.SelectRange(_context.TreeGrid.FocusedRow, _context.Row);
            }
            else if (clickType == ClickType.NormalClick)
            {
                // A normal click clears the multi-selection; other click types, such as a right
                // click, leave it as it is.
                _context.TreeGrid.SelectedRows.Clear();
            }

            _context.TreeGrid.FocusedRow = _context.Row;
            _context.TreeGrid.Invalidate();

            // A right click over a selection of more than one row returns false, reporting the
            // click as unhandled.
            if (clickType == ClickType.RightClick && _context.TreeGrid.GetSelection().Length > 1)
            {
                return false;
            }

            return true;
        }

        public override void DoubleClick()
        {
            base.DoubleClick();
            _context.TreeGrid.ToggleRowExpansion(_context.Row);
        }

        protected void drawBackground(Graphics graphics, Palette palette, Rectangle dimensions)
        {
            // Focus takes priority over selection, which takes priority over a custom background;
            // otherwise nothing is filled.
            if (_context.Row == _context.TreeGrid.FocusedRow && _context.TreeGrid.DrawHighlightedSelectedRow)
            {
                graphics.FillRectangle(palette.BlueTintedBrush, dimensions);
            }
            else if (_context.TreeGrid.SelectedRows.Contains(_context.Row) && _context.TreeGrid.DrawHighlightedSelectedRow)
            {
                graphics.FillRectangle(palette.Faded90Brush, dimensions);
            }
            else if (_backgroundBrush != null)
            {
                graphics.FillRectangle(_backgroundBrush, dimensions);
            }
        }

        protected void paintCellBoundaries(Graphics graphics, Palette palette)
        {
            if (_context.TreeGrid.DrawCellBorder)
            {
                graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Top, _context.Dimensions.Right, _context.Dimensions.Top);
                graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Bottom, _context.Dimensions.Right, _context.Dimensions.Bottom);
            }

            // Only the top and bottom borders are drawn here, and focus lines start at the cell's
            // left.
            paintRowSelectedLine(graphics, palette, _context.Dimensions.Left);
        }

        protected void paintRowSelectedLine(Graphics graphics, Palette palette, int left)
        {
            if (_context.Row == _context.TreeGrid.FocusedRow && _context.TreeGrid.DrawHighlightedSelectedRow)
            {
                graphics.DrawLine(palette.FadedFocusPen, left, _context.Dimensions.Top + 1, _context.Dimensions.Right, _context.Dimensions.Top + 1);
                graphics.DrawLine(palette.FadedFocusPen, left, _context.Dimensions.Bottom - 1, _context.Dimensions.Right, _context.Dimensions.Bottom - 1);
            }
        }
    }
}
