/*
 * Swaps in a RollingEventStore as Events, then calls Initialise after the swap.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
    public class RollingDataCollector : DataCollector
    {
        public RollingDataCollector()
        {
            Events = new RollingEventStore();
            Initialise();
        }
    }
}
