/*
 * Grid node events recorded for the HTML report: connected or disconnected.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public enum CollectedGridNodeEventType
    {
        Connected,
        Disconnected
    }
}
