/*
 * Entry in the Export dropdown that saves an NCrunchResultsReport through the inherited
 * saveReport.
 */
using System;
using nCrunch.Client.Reports;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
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
            return 19;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            saveReport(new NCrunchResultsReport());
        }

        /// <summary>
        /// Same "Export" text as the placeholder split button's tooltip, and 19 above matches its
        /// image index.
        /// </summary>
        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
