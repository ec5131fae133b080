/*
 * Adds a plain text export of the tests window content; choosing it calls the window's own
 * ExportToText instead of going through a report object.
 */
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Category:Reporting
    /// Description:Exports tests window content to a text file
    /// Targets:Tests Window
    /// </summary>
    public class ExportToTextMenuOption : CombinedTestsWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export to Text file";
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        protected override int GetCombinedOptionImageIndex()
        {
            // Uses the same combined image index and combined text as the report-based export
            // options.
            return 19;
        }

        protected override void OptionSelected( object sender, EventArgs e )
        {
            // The window performs the export itself; this option passes null as the argument.
            Window.ExportToText(null);
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
