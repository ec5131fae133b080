/*
 * Task events recorded for the HTML report: queued, removed, aborted or state change.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public enum CollectedTaskType
    {
        Queued,
        Removed,
        Aborted,
        StateChange
    }
}
