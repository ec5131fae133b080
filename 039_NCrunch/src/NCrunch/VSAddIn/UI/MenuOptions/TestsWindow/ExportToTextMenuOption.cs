/*
 * Adds a tests window entry under the combined "Export" button, with image 19, that asks the
 * owning tests window to export as a text file.
 */
using System;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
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
            return 19;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // No report object or export event is involved; the tests window supplied by the base
            // class does the whole export.
            Window.ExportToText();
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
