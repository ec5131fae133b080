/*
 * An image with a hand cursor; a click of any type toggles its row's expansion in the tree grid
 * and is reported as handled.
 */
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class PaintableExpander : PaintableImage
    {
        public override Cursor GetCursor(int viewX, int viewY)
        {
            return Cursors.Hand;
        }
        
        public override bool Click(int viewX, int viewY, ClickType clickType)
        {
            _context.TreeGrid.ToggleRowExpansion(_context.Row);
            return true;
        }
    }
}
