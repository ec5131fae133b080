/*
 * Tests-window toolbar button that collapses and expands the whole test tree on alternate clicks.
 */
using System;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;

public class CollapseAllMenuOption : TestsWindowMenuOption
{
    /// <summary>
    /// Starts false, so the first click collapses the tree, the second expands it, and so on.
    /// </summary>
    private bool _expand;
    public override void ToolWindowMenuCreated()
    {
        base.ToolWindowMenuCreated();
        // Runs after the base has built the item; white pixels in the button image are drawn
        // transparent.
        _toolMenuItem.ImageTransparentColor = Color.White;
    }

    protected override string GetOptionText()
    {
        return STR.CollapseAll;
    }

    protected override int GetOptionImageIndex()
    {
        return 21;
    }

    protected override void OptionSelected(object sender, EventArgs e)
    {
        if (_expand)
            Window.Tree.ExpandAll();
        else
            Window.Tree.CollapseAll();
        // Flipped after each action so that the next click does the opposite.
        _expand = !_expand;
    }
}
