/*
 * Header element for a column: child objects get the click first, and an unclaimed right-click
 * opens the grid's column toggle menu.
 */
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

public class PaintableColumnObject : PaintableObject
{
    public PaintableColumnObject(GridContext context) : base(context)
    {
    }

    public override bool Click(int viewX, int viewY, ClickType clickType)
    {
        if (base.Click(viewX, viewY, clickType))
            return true;

        // Left clicks, or any click when column actions are off, are reported as unhandled.
        if (clickType == ClickType.RightClick && _context.TreeGrid.AllowColumnActions)
        {
            _context.TreeGrid.OpenColumnToggleMenu();

            return true;
        }

        return false;
    }
}
