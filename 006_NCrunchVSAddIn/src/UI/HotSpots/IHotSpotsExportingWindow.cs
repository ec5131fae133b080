/*
 * Declares exporting hot spots to a CSV file or a plain text file.
 */
namespace nCrunch.VSAddIn.UI.HotSpots
{
  public interface IHotSpotsExportingWindow
  {
    void ExportHotSpotsToCsvFile();
    void ExportHotSpotsToTextFile();
  }
}
