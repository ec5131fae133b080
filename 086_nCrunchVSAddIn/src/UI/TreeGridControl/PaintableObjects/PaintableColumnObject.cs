/*
 * Base for column-header objects: if the base click handling declines, a right click opens the
 * column toggle menu when column actions are allowed.
 */
namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class PaintableColumnObject : PaintableObject
    {
        public override bool Click(int viewX, int viewY, ClickType clickType)
        {
            if (base.Click(viewX, viewY, clickType))
                return true;

            if (clickType == ClickType.RightClick)
            {
                if (_context.TreeGrid.AllowColumnActions)
                {
                    _context.TreeGrid.OpenColumnToggleMenu();
                    return true;
                }
            }

            // Returning false leaves the click unhandled.
            return false;
        }
    }
}
