/*
 * Base for the cells of one row. The constructor takes the font and text brush from the palette,
 * then lets the column's custom text format for this row override them and add a background brush.
 * Clicks update the grid's selection and focused row, and a double click toggles expansion. Helper
 * methods paint the background, borders and focus lines, which subclasses call from Paint.
 */
using System.Drawing;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

public abstract class PaintableRowObject : PaintableObject
{
    protected Brush _brush;
    protected Brush _backgroundBrush;
    protected Font _font;

    protected PaintableRowObject(GridContext gridContext) : base(gridContext)
    {
        _font = _context.Palette.Font;
        _brush = _context.Palette.ForegroundBrush;

        if (_context.Column != null && _context.Column.GetCustomTextFormat != null)
        {
            TreeGridTextFormat textFormat = _context.Column.GetCustomTextFormat(_context.Row);
            // Each format field replaces the default only when it is non-null, so a format may
            // override just the font.
            if (textFormat != null)
            {
                if (textFormat.Font != null)
                    _font = textFormat.Font;

                if (textFormat.TextBrush != null)
                    _brush = textFormat.TextBrush;

                if (textFormat.BackgroundBrush != null)
                    _backgroundBrush = textFormat.BackgroundBrush;
            }
        }
    }

    public override bool Click(int viewX, int viewY, ClickType clickType)
    {
        if (base.Click(viewX, viewY, clickType))
            return true;

        if (clickType == ClickType.ControlClick)
        {
            // When nothing is selected yet, the focused row is added first so the control-click
            // extends from it. For example, with focus on A and an empty selection,
            // control-clicking B selects A and B.
            if (_context.TreeGrid.SelectedRows.Count == 0)
                _context.TreeGrid.SelectedRows.Add(_context.TreeGrid.FocusedRow);

            if (_context.TreeGrid.SelectedRows.Contains(_context.Row))
                _context.TreeGrid.SelectedRows.Remove(_context.Row);
            else
                _context.TreeGrid.SelectedRows.Add(_context.Row);
        }
        else if (clickType == ClickType.ShiftClick)
        {
            _context.TreeGrid.SelectRange(_context.TreeGrid.FocusedRow, _context.Row);
        }
        else if (clickType == ClickType.Click)
        {
            // A plain click clears the selection; the row is then only marked as focused below.
            _context.TreeGrid.SelectedRows.Clear();
        }

        // Every click type, including right-click, moves focus to this row and repaints the grid.
        _context.TreeGrid.FocusedRow = _context.Row;
        _context.TreeGrid.Invalidate();

        // A right-click with more than one selected row is reported unhandled: a selection of 3
        // returns false, while a right-click on a single row returns true.
        return !(clickType == ClickType.RightClick && _context.TreeGrid.GetSelection().Length > 1);
    }

    public override void DoubleClick()
    {
        base.DoubleClick();

        _context.TreeGrid.ToggleRowExpansion(_context.Row);
    }

    protected void drawBackground(Graphics graphics, Palette palette, Rectangle dimensions)
    {
        // Focus takes precedence over selection, which takes precedence over the custom
        // background; with highlighting off, only the custom brush is used.
        if ((_context.Row == _context.TreeGrid.FocusedRow) && _context.TreeGrid.DrawHighlightedSelectedRow)
            graphics.FillRectangle(palette.BlueTintedBrush, dimensions);
        else if ((_context.TreeGrid.SelectedRows.Contains(_context.Row)) && _context.TreeGrid.DrawHighlightedSelectedRow)
            graphics.FillRectangle(palette.Faded90Brush, dimensions);
        else if (_backgroundBrush != null)
            graphics.FillRectangle(_backgroundBrush, dimensions);
    }

    protected void paintCellBoundaries(Graphics graphics, Palette palette)
    {
        if (_context.TreeGrid.DrawCellBorder)
        {
            graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Top, _context.Dimensions.Right, _context.Dimensions.Top);
            graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Bottom, _context.Dimensions.Right, _context.Dimensions.Bottom);
        }

        paintRowSelectedLine(graphics, palette, _context.Dimensions.Left);            
    }

    protected void paintRowSelectedLine(Graphics graphics, Palette palette, int left)
    {
        if ((_context.Row == _context.TreeGrid.FocusedRow) && _context.TreeGrid.DrawHighlightedSelectedRow)
        {
            graphics.DrawLine(palette.FadedFocusPen, left, _context.Dimensions.Top + 1, _context.Dimensions.Right, _context.Dimensions.Top + 1);
            graphics.DrawLine(palette.FadedFocusPen, left, _context.Dimensions.Bottom - 1, _context.Dimensions.Right, _context.Dimensions.Bottom - 1);
        }
    }
}
