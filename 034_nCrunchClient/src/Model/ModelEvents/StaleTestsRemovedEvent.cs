/*
 * Routed event carrying the model tests removed as stale, summarized by how many there are.
 */
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class StaleTestsRemovedEvent : RoutedEvent
    {
        public StaleTestsRemovedEvent( IList<ModelTest> staleTests )
        {
            // The list is kept by reference, not copied.
            StaleTests = staleTests;
        }

        public IList<ModelTest> StaleTests
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return StaleTests.Count.ToString();
        }
    }
}
