/*
 * Routed event naming a test whose results were registered; the summary is the name's text, so the
 * name must be non-null when the summary is built.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class TestResultsRegisteredEvent : RoutedEvent
    {
        public TestResultsRegisteredEvent(TestName test)
        {
            Test = test;
        }
        
        public TestName Test { get; }

        protected override string GetEventSummary()
        {
            return Test.ToString();
        }
    }
}
