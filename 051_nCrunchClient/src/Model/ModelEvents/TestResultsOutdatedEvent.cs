/*
 * Routed event carrying tests whose results are outdated and the time stamp of the user action
 * behind it. The summary is the test count.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class TestResultsOutdatedEvent : RoutedEvent
    {
        public TestResultsOutdatedEvent(HashSet<ModelTest> tests, DateTime userActionTimeStamp)
        {
            Tests = tests;
            UserActionTimeStamp = userActionTimeStamp;
        }

        public HashSet<ModelTest> Tests { get; private set; }

        public DateTime UserActionTimeStamp { get; private set; }

        /// <summary>
        /// Adds the older event's tests into this event's set in place, so the set passed to the
        /// constructor is modified; this newer event's time stamp is kept and the older one is
        /// discarded.
        /// </summary>
        public override void MergeDataFrom(RoutedEvent lessRecentEvent)
        {
            var typedLessRecentEvent = (TestResultsOutdatedEvent) lessRecentEvent;
            foreach (var test in typedLessRecentEvent.Tests)
                Tests.Add(test);
        }

        protected override string GetEventSummary()
        {
            return Tests.Count.ToString();
        }
    }
}
