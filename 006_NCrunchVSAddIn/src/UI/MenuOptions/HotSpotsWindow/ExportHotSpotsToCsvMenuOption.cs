/*
 * The CSV counterpart of the text export option, shown under the same combined "Export" entry with
 * image 8. When selected, it asks the tool window to write its hot spots to a CSV file.
 */
using System;
using nCrunch.VSAddIn.UI.HotSpots;

namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class ExportHotSpotsToCsvMenuOption : CombinedMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export to CSV file";
        }

        protected override int GetOptionImageIndex() => -1;

        protected override int GetCombinedOptionImageIndex() => 8;

        /// <summary>
        /// Silently does nothing if ToolWindow is not an IHotSpotsExportingWindow.
        /// </summary>
        protected override void OptionSelected(object sender, EventArgs e)
        {
            (ToolWindow as IHotSpotsExportingWindow)?.ExportHotSpotsToCsvFile();
        }

        protected override string GetCombinedOptionText()
        {
            return "Export";
        }
    }
}
