/*
 * Collected event recording a number of attempts; the parameterless constructor leaves it at 0.
 */
namespace nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents
{
    public class RetryCountEvent : CollectedEvent
    {
        public RetryCountEvent(int attempts)
        {
            Attempts = attempts;
        }

        public RetryCountEvent()
        {
        }

        public int Attempts { get; set; }
    }
}
