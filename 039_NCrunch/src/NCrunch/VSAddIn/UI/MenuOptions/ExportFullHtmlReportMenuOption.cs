/*
 * Entry in the Export dropdown that saves an NCrunchHtmlReport through the inherited saveReport.
 */
using System;
using nCrunch.Client.Reports.HtmlReport;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class ExportFullHtmlReportMenuOption : ReportExportMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export Full HTML Report to file";
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        /// <summary>
        /// Image index 19 and the text "Export" are the same values the placeholder split button
        /// uses, while this entry's own image index is -1.
        /// </summary>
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
