/*
 * Adds a tests window entry under the combined "Export" button, with image 19, that asks the
 * owning tests window to export as CSV.
 */
using System;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ExportToCsvMenuOption : CombinedTestsWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export to CSV file";
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        protected override int GetCombinedOptionImageIndex()
        {
            return 19;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // This option does not go through saveReport and publishes no
            // ReportExportRequestedEvent; the whole job is handed to the window.
            Window.ExportToCsv();
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
