/*
 * Export dropdown entry that calls the tool window's ExportToCsv with null.
 */
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions {
    public class ExportToCsvMenuOption : CombinedToolWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export to CSV";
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
            _toolWindow.ExportToCsv(null);
        }

        /// <summary>
        /// Must equal the placeholder split button's tooltip, which CombinedToolWindowMenuOption
        /// matches exactly to find where to add this entry.
        /// </summary>
        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
