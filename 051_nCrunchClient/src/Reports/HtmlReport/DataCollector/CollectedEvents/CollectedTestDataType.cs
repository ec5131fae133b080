/*
 * Test data changes recorded for the HTML report: new, updated or removed.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public enum CollectedTestDataType
    {
        New,
        Updated,
        Removed
    }
}
