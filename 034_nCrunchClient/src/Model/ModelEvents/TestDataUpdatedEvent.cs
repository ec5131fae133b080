/*
 * Routed event describing test changes as three sets: updated, new and removed. MergeDataFrom
 * folds an older event into this newer one so the sets give the net change across both.
 */
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class TestDataUpdatedEvent : RoutedEvent
    {
        public TestDataUpdatedEvent()
        {
            UpdatedTests = new HashSet<ModelTest>();
            NewTests = new HashSet<ModelTest>();
            RemovedTests = new HashSet<ModelTest>();
        }

        public TestDataUpdatedEvent( HashSet<ModelTest> changedTests, HashSet<ModelTest> newTests, HashSet<ModelTest> removedTests )
        {
            // Null arguments become empty sets, so merging and consumers can iterate without null
            // checks.
            UpdatedTests = changedTests ?? new HashSet<ModelTest>();
            NewTests = newTests ?? new HashSet<ModelTest>();
            RemovedTests = removedTests ?? new HashSet<ModelTest>();
        }

        public HashSet<ModelTest> UpdatedTests
        {
            get;
            private set;
        }

        public HashSet<ModelTest> NewTests
        {
            get;
            private set;
        }

        public HashSet<ModelTest> RemovedTests
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return null;
        }

        public override void MergeDataFrom( RoutedEvent lessRecentEvent )
        {
            // Throws InvalidCastException if the older event is of another type.
            TestDataUpdatedEvent older = (TestDataUpdatedEvent)lessRecentEvent;

            // Works on copies, so the sets passed to the constructor stay untouched. The
            // properties are switched to the copies only at the end.
            HashSet<ModelTest> unchangedUpdatedTests = new HashSet<ModelTest>( UpdatedTests );
            HashSet<ModelTest> unchangedNewTests = new HashSet<ModelTest>( NewTests );
            HashSet<ModelTest> unchangedRemovedTests = new HashSet<ModelTest>( RemovedTests );

            foreach ( var test in older.UpdatedTests )
            {
                // The newer event's state wins. A test this event adds or removes is not also
                // marked updated because of older data.
                if ( unchangedRemovedTests.Contains( test ) || unchangedNewTests.Contains( test ) )
                {
                    continue;
                }

                unchangedUpdatedTests.Add( test );
            }

            foreach ( var test in older.NewTests )
            {
                // A test added in the older event and removed in this one cancels out and ends up
                // in neither set.
                if ( unchangedRemovedTests.Contains( test ) )
                {
                    unchangedRemovedTests.Remove( test );
                    continue;
                }

                // A test added earlier and updated now stays new, because it was never reported
                // before.
                unchangedUpdatedTests.Remove( test );
                unchangedNewTests.Add( test );
            }

            foreach ( var test in older.RemovedTests )
            {
                // A test removed earlier and added again now is reported as updated, not new. For
                // example, older removes T and newer adds T, so T ends up only in UpdatedTests.
                if ( unchangedNewTests.Contains( test ) )
                {
                    unchangedUpdatedTests.Add( test );
                    unchangedNewTests.Remove( test );
                    continue;
                }

                unchangedRemovedTests.Add( test );
            }

            UpdatedTests = unchangedUpdatedTests;
            NewTests = unchangedNewTests;
            RemovedTests = unchangedRemovedTests;
        }
    }
}
