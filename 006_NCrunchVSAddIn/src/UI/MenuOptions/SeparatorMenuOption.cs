/*
 * Adds a separator between toolbar buttons. It is not listed in the visibility popup, and
 * ToolWindowMenuOptions shows or hides it while tidying doubled separators.
 */
using System;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
  public class SeparatorMenuOption : ToolWindowMenuOptionBase
  {
    public SeparatorMenuOption()
    {
      AllowVisibilityChange = false;
    }

    public override void ToolWindowMenuCreated()
    {
      _toolMenuItem = new ToolStripSeparator
                        {
                          Margin = new Padding(5, 0, 5, 0),
                        };
      _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
    }

    protected override string GetOptionText() => string.Empty;

    /// <summary>
    /// A negative index makes GetToolMenuImage return null, and RefreshMenuItemVisibleState skips
    /// the item, so the separator never receives an image.
    /// </summary>
    protected override int GetOptionImageIndex() => -1;

    protected override void OptionSelected(object sender, EventArgs e)
    {
    }
  }
}
