/*
 * Export Results drop-down entry that asks the tests window to export to CSV. It derives directly
 * from CombinedTestsWindowMenuOption rather than using the report-saving base.
 */
using System;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.Configuration.Planning;
using nCrunch.Client.Model;
using nCrunch.Client.Reports.HtmlReport;
using nCrunch.Client.Shared.Controls.PersistableSplitContainer;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Core.Extensions;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu.UnderCursor;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;

public class ExportToCsvMenuOption : CombinedTestsWindowMenuOption
{
    protected override string GetOptionText()
    {
        return STR.CSV;
    }

    protected override int GetOptionImageIndex()
    {
        // -1 is used for the entry's own image index; the parent button's image comes from
        // GetCombinedOptionImageIndex.
        return -1;
    }

    protected override int GetCombinedOptionImageIndex()
    {
        return 19;
    }
        
    protected override void OptionSelected(object sender, EventArgs e)
    {
        // The tests window does the export; the argument is passed as null.
        Window.ExportToCsv(null);
    }

    protected override string GetCombinedOptionText()
    {
        // Must equal the placeholder button's tooltip, or CombinedTestsWindowMenuOption finds no
        // button and adds no item.
        return STR.ExportResults;
    }
}
