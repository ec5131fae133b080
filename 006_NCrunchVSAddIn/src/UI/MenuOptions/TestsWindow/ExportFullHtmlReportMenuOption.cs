/*
 * Adds a full HTML results report to the tests window's export options; choosing it hands a new
 * NCrunchHtmlReport to the inherited saveReport.
 */
using System;
using nCrunch.Client.Reports.HtmlReport;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Category:Reporting
    /// Description:Export report on test results as HTML
    /// Targets:Tests Window
    /// </summary>
    public class ExportFullHtmlReportMenuOption : ReportExportMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export full HTML results report";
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
            // A new report object is created on each selection.
            saveReport(new NCrunchHtmlReport());
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
