/*
 * Routed event listing tests that were updated, added and removed. Null sets given to the
 * constructor become empty sets, so the properties start non-null. MergeDataFrom folds an older
 * event into this newer one so that the three sets describe the net change of both.
 */
using System;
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

        public TestDataUpdatedEvent(HashSet<ModelTest> changedTests, HashSet<ModelTest> newTests, HashSet<ModelTest> removedTests)
        {
            UpdatedTests = changedTests ?? new HashSet<ModelTest>();
            NewTests = newTests ?? new HashSet<ModelTest>();
            RemovedTests = removedTests ?? new HashSet<ModelTest>();
        }

        public HashSet<ModelTest> UpdatedTests { get; private set; }

        public HashSet<ModelTest> NewTests { get; private set; }

        public HashSet<ModelTest> RemovedTests { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }

        public override void MergeDataFrom(RoutedEvent lessRecentEvent)
        {
            var typedLessRecentEvent = (TestDataUpdatedEvent)lessRecentEvent;
            // Copies are built so the sets held before merging are never changed in place; the
            // merged result is swapped in at the end.
            var newUpdatedTests = new HashSet<ModelTest>(UpdatedTests);
            var newNewTests = new HashSet<ModelTest>(NewTests);
            var newRemovedTests = new HashSet<ModelTest>(RemovedTests);

            foreach (var oldUpdatedTest in typedLessRecentEvent.UpdatedTests)
            {
                // A new/removed test reset the chain of updates for that test
                if (!newRemovedTests.Contains(oldUpdatedTest) && !newNewTests.Contains(oldUpdatedTest))
                    newUpdatedTests.Add(oldUpdatedTest);
            }

            // If the newer event removed a test the older one added, the two cancel and the test
            // appears in no set. Otherwise the test stays new, and it is dropped from updated
            // because an update to a newly added test still counts as an add.
            foreach (var newUpdatedTest in typedLessRecentEvent.NewTests)
            {
                if (newRemovedTests.Contains(newUpdatedTest))
                    newRemovedTests.Remove(newUpdatedTest);
                else
                {
                    newUpdatedTests.Remove(newUpdatedTest);
                    newNewTests.Add(newUpdatedTest);
                }
            }

            // If the older event removed a test and the newer one re-added it, the net result is
            // an update, not an add. Any other older removal stays a removal, and the set ignores
            // duplicates.
            foreach (var removedTest in typedLessRecentEvent.RemovedTests)
            {
                if (newNewTests.Contains(removedTest))
                {
                    newUpdatedTests.Add(removedTest);
                    newNewTests.Remove(removedTest);
                }
                else
                {
                    newRemovedTests.Add(removedTest);
                }
            }

            UpdatedTests = newUpdatedTests;
            NewTests = newNewTests;
            RemovedTests = newRemovedTests;
        }
    }
}
