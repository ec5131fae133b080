/*
 * An export option grouped under a combined "Export" entry with image 8. When picked, it asks the
 * tool window to write its hot spots to a text file.
 */
using System;
using nCrunch.VSAddIn.UI.HotSpots;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class ExportHotSpotsTToTextFileMenuOption : CombinedMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export to Text file";
        }

        /// <summary>
        /// An index of -1 gives this entry no image of its own; only the combined entry supplies
        /// one.
        /// </summary>
        protected override int GetOptionImageIndex() => -1;

        protected override int GetCombinedOptionImageIndex() => 8;

        /// <summary>
        /// Does nothing when the tool window does not implement IHotSpotsExportingWindow.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
            (ToolWindow as IHotSpotsExportingWindow)?.ExportHotSpotsToTextFile();
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
