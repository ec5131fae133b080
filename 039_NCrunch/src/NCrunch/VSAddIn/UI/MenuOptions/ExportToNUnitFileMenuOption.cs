/*
 * Entry in the Export dropdown that saves an NUnitTestResultsReport through the inherited
 * saveReport.
 */
using System;
using nCrunch.Client.Reports;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class ExportToNUnitFileMenuOption : ReportExportMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export to NUnit XML file";
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        /// <summary>
        /// Index 19 and the text "Export" below are the placeholder split button's image index and
        /// tooltip, while this entry's own image index is -1.
        /// </summary>
        protected override int GetCombinedOptionImageIndex()
        {
            return 19;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            saveReport(new NUnitTestResultsReport());
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
