/*
 * Drop-down entry under the "Export HotSpots" split button that asks the tool window to export hot
 * spots to a CSV file.
 */
namespace nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow
{
    public class ExportHotSpotsToCsvMenuOption : CombinedMenuOption
    {
        protected override string GetOptionText()
        {
            return "Export Hot Spots to a CSV file...";
        }

        protected override int GetOptionImageIndex()
        {
            return -1;
        }

        protected override int GetCombinedOptionImageIndex()
        {
            return 8;
        }

        protected override void OptionSelected(object sender, System.EventArgs e)
        {
            var exportingWindow = ToolWindow as nCrunch.VSAddIn.UI.HotSpots.IHotSpotsExportingWindow;
            // Does nothing if the tool window does not implement IHotSpotsExportingWindow.
            exportingWindow?.ExportHotSpotsToCsvFile();
        }

        protected override string GetCombinedOptionText()
        {
            // Must match the placeholder button's tooltip, or the entry is never added.
            return "Export HotSpots";
        }
    }
}
