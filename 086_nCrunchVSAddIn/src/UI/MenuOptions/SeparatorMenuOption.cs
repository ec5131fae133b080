/*
 * Tool-window menu option that adds only a divider: a ToolStripSeparator with 5-pixel left and
 * right margins. It has no text or image, does nothing when selected, and its visibility cannot be
 * changed.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions;

public class SeparatorMenuOption : ToolWindowMenuOptionBase
{
    public SeparatorMenuOption()
    {
        AllowVisibilityChange = false;
    }

    public override void ToolWindowMenuCreated()
    {
        var menuSeparator = new ToolStripSeparator { Margin = new Padding(5, 0, 5, 0) };
        // Mouse-up on the separator goes to the same tool-window handler the other options use.
        menuSeparator.MouseUp += ToolWindowOnMouseUp;
        _toolMenuItem = menuSeparator;
    }

    protected override string GetOptionText()
    {
        return string.Empty;
    }

    protected override int GetOptionImageIndex()
    {
        return -1;
    }

    protected override void OptionSelected(object sender, EventArgs e)
    {
    }
}
