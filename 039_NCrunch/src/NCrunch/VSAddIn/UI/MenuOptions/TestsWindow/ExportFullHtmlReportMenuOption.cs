/*
 * Adds a tests window export entry that builds a new NCrunchHtmlReport and hands it to the
 * inherited saveReport, which asks for a destination and publishes the export request; merged into
 * the combined "Export" button, it uses image 19.
 */
using System;
using nCrunch.Client.UI;
using nCrunch.Core.UI;
using nCrunch.VSAddIn.Utility;
using nCrunch.Client.Reports.HtmlReport;
using nCrunch.Client.Reports;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ExportFullHtmlReportMenuOption : ReportExportMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export full HTML results report";
        }

        protected override int GetOptionImageIndex()
        {
            // The standalone entry returns -1 while the combined form supplies 19, the same pair
            // every sibling export option uses.
            return -1;
        }

        protected override int GetCombinedOptionImageIndex()
        {
            return 19;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            saveReport(new NCrunchHtmlReport());
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
