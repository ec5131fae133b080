/*
 * Shows a plus or minus icon chosen from the row's expansion state when it is built; any click on
 * it toggles that row's expansion, and it shows a hand cursor.
 */
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

public class PaintableExpander : PaintableImage
{
    public PaintableExpander(GridContext context) : base(
        context.Row.IsExpanded ? CachedTreeGridResources.Minus : CachedTreeGridResources.Plus, context)
    {
    }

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
