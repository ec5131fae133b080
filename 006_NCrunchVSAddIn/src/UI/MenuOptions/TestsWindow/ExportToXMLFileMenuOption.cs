/*
 * Adds an XML results export to the tests window; choosing it hands a new NCrunchResultsReport to
 * the inherited saveReport.
 */
using System;
using nCrunch.Client.Reports;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Category:Reporting
    /// Description:Export report as XML file
    /// Targets:Tests Window
    /// </summary>
    public class ExportToXMLFileMenuOption : ReportExportMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export to XML file";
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
            saveReport(new NCrunchResultsReport());
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
