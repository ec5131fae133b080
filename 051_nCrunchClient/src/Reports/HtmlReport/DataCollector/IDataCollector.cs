/*
 * Exposes the store of events collected for the HTML report.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
    public interface IDataCollector
    {
        EventStore Events { get; }
    }
}
