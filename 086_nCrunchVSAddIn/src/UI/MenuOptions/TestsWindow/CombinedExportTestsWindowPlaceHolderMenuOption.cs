/*
 * Creates the Export Results split button in the tests-window toolbar, using image 19 and the
 * export tooltip. Selecting the button itself does nothing; the export entries are added to its
 * drop-down by other options.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;

public class CombinedExportTestsWindowPlaceHolderMenuOption : TestsWindowMenuOption
{
    public override void ToolWindowMenuCreated()
    {
        // The tooltip set here must stay equal to the GetCombinedOptionText of the export options,
        // because CombinedTestsWindowMenuOption finds this button by comparing tooltips.
        _toolMenuItem = new ToolStripSplitButton(_menuOptions.GetToolMenuImage(GetOptionImageIndex()))
        {
            ToolTipText = GetOptionText(),
            Width = _menuOptions.ToolWindowOptionSize
        };
        _toolMenuItem.MouseUp += ToolWindowOnMouseUp;
    }

    protected override string GetOptionText()
    {
        return STR.ExportResults;
    }

    protected override int GetOptionImageIndex()
    {
        return 19;
    }

    protected override void OptionSelected(object sender, EventArgs e)
    {
    }
}
