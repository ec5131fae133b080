/*
 * Export dropdown entry that calls the tool window's ExportToText with null.
 */
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class ExportToTextMenuOption : CombinedToolWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export to plain text";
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
            _toolWindow.ExportToText(null);
        }

        /// <summary>
        /// Exact-match key for finding the placeholder split button by tooltip; if it differed, no
        /// dropdown entry would be created.
        /// </summary>
        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
