/*
 * Adds a tests window export entry whose report object is an HtmlEventsExporter; selecting it runs
 * the inherited saveReport, and in the combined "Export" button it shows image 19.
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
    public class ExportTimeLineReportMenuOption : ReportExportMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export Time Line report";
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
            // saveReport reads this exporter's ExportType to decide whether to show a folder
            // picker or a save-file dialog.
            saveReport(new HtmlEventsExporter());
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
