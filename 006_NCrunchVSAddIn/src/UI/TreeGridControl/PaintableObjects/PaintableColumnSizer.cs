/*
 * Draws and handles the thin splitter between two adjacent columns. Its area is cut to a 4-wide
 * strip at the context's left edge, keeping the full height. It shows a horizontal-resize cursor,
 * and a drag starts a resize of the left and right columns. A double click, recognised across
 * separate Click calls, asks the grid to auto-size columns.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

public class PaintableColumnSizer : PaintableColumnObject
{
    private readonly TreeGridColumn _leftColumn;
    private readonly TreeGridColumn _rightColumn;
    /// <summary>
    /// Keeps state between successive Click calls so that two nearby clicks can be recognised as a
    /// double click.
    /// </summary>
    private DoubleClickDetector _doubleClickDetector = new DoubleClickDetector();

    public PaintableColumnSizer(GridContext context, TreeGridColumn leftColumn, TreeGridColumn rightColumn)
        : base(context.RespecifyDimensions(new Rectangle(context.Dimensions.Left, context.Dimensions.Top, 4, context.Dimensions.Height)))
    {
        _rightColumn = rightColumn;
        _leftColumn = leftColumn;
    }

    public override bool Click(int viewX, int viewY, ClickType clickType)
    {
        if (base.Click(viewX, viewY, clickType))
            return true;

        if (_doubleClickDetector.CheckForDoubleClick(viewX, viewY, clickType))
        {
            // Aborts any drag in progress before auto-sizing the columns.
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

        // The vertical line sits 3 pixels in. For example, Left 100 puts the line at x 103, the
        // last column of the 4-wide strip.
        int workingAreaLeft = _context.Dimensions.Left + 3;

        graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Top, _context.Dimensions.Right, _context.Dimensions.Top);
        graphics.DrawLine(palette.Faded75Pen, _context.Dimensions.Left, _context.Dimensions.Bottom, _context.Dimensions.Right, _context.Dimensions.Bottom);
        graphics.DrawLine(palette.Faded75Pen, workingAreaLeft, _context.Dimensions.Top, workingAreaLeft, _context.Dimensions.Bottom);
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
