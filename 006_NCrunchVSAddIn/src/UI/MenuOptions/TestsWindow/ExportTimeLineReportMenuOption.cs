/*
 * Adds an HTML timeline report of test execution to the tests window's export options; choosing it
 * hands a new HtmlEventsExporter to the inherited saveReport.
 */
using System;
using nCrunch.Client.Reports.HtmlReport;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Category:Reporting
    /// Description:Export report of timeline of test execution as HTML
    /// Targets:Tests Window
    /// </summary>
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
            // Uses the same combined image index and combined text as the other export options in
            // this folder.
            return 19;
        }

        protected override void OptionSelected( object sender, EventArgs e )
        {
            // A new exporter is created on each selection.
            saveReport(new HtmlEventsExporter());
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
