/*
 * Routed event marking a set of model tests whose results are outdated, stamped with the time of
 * the user action that triggered it.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class TestResultsOutdatedEvent : RoutedEvent
    {
        public TestResultsOutdatedEvent( HashSet<ModelTest> tests, DateTime userActionTimeStamp )
        {
            Tests = tests;
            UserActionTimeStamp = userActionTimeStamp;
        }

        public HashSet<ModelTest> Tests
        {
            get;
            private set;
        }

        public DateTime UserActionTimeStamp
        {
            get;
            private set;
        }

        /// <summary>
        /// Merging adds the older event's tests into this set in place, so the set given to the
        /// constructor grows. This event's timestamp is kept and the older one is dropped.
        /// </summary>
        public override void MergeDataFrom( RoutedEvent lessRecentEvent )
        {
            TestResultsOutdatedEvent olderEvent = (TestResultsOutdatedEvent)lessRecentEvent;
            foreach ( ModelTest test in olderEvent.Tests )
            {
                Tests.Add( test );
            }
        }

        protected override string GetEventSummary()
        {
            return Tests.Count.ToString();
        }
    }
}
