/*
 * Routed event carrying the stale tests that were removed; the summary is their count, which needs
 * a non-null list.
 */
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class StaleTestsRemovedEvent : RoutedEvent
    {
        public StaleTestsRemovedEvent(IList<ModelTest> staleTests)
        {
            StaleTests = staleTests;
        }

        public IList<ModelTest> StaleTests { get; private set; }

        protected override string GetEventSummary()
        {
            return StaleTests.Count.ToString();
        }
    }
}
