/*
 * Creates the "Export" split button that the combined options fill. Clicking it does nothing by
 * itself.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
  public class CombinedExportTestsWindowPlaceHolderMenuOption : TestsWindowMenuOption
  {
    public override void ToolWindowMenuCreated()
    {
      _toolMenuItem = new ToolStripSplitButton(_menuOptions.GetToolMenuImage(GetOptionImageIndex()))
                        {
                          // Combined options find this button by comparing their
                          // GetCombinedOptionText with this tooltip. It must therefore be on the
                          // strip before they are created.
                          ToolTipText = GetOptionText(),
                          Width = _menuOptions.ToolWindowOptionSize
                        };
      _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
    }

    protected override string GetOptionText()
    {
      return "Export";
    }

    protected override int GetOptionImageIndex()
    {
      return 19;
    }

    protected override void OptionSelected(object sender, EventArgs e)
    {
    }
  }
}
