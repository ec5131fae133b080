/*
 * Collected event with no data beyond its inherited collection time.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class CollectedSystemEnabledEvent : CollectedEvent
    {
    }
}
