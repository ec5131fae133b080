/*
 * Adds a tests window export entry that passes a new NUnitTestResultsReport to the inherited
 * saveReport; in the combined "Export" button it uses image 19.
 */
using System;
using nCrunch.Client.Reports;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ExportToNUnitFileMenuOption : ReportExportMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export to NUnit results file";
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
            // The report's ExportType decides whether the user picks a file or a folder.
            saveReport(new NUnitTestResultsReport());
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
