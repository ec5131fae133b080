/*
 * A task that also carries its completed tests, gathered from every test-completed event in the
 * input; the input sequence is read again after the base constructor has run.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector.Model
{
    public class AggregateTestTask : AggregateTask
    {
        public CollectedTests Tests { get; }

        public AggregateTestTask(IEnumerable<CollectedEvent> eventsForTask)
            : base(eventsForTask)
        {
            Tests = new CollectedTests();
            Tests.AddRange(eventsForTask.OfType<CollectedTestCompletedEvent>().SelectMany(t => t.CompletedTests));
        }
    }
}
