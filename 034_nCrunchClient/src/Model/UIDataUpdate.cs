/*
 * Collects test additions, removals and updates made while the UI data store's lock is held, then
 * publishes them as one event when disposed. Constructing an instance takes the lock and makes it
 * the current thread's active update, and the static Register methods record tests only while that
 * update is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class UIDataUpdate : IDisposable
    {
        private readonly IDisposable dataStoreLock;
        private readonly IList<UITest> updatedTests = new List<UITest>();
        private readonly IList<UITest> newTests = new List<UITest>();
        private readonly IList<UITest> removedTests = new List<UITest>();

        public UIDataUpdate(IUIDataStore dataStore)
        {
            dataStoreLock = dataStore.AcquireLock();
            if (instance != null)
            {
                // The lock is released here because a using block never calls Dispose when the
                // constructor throws.
                dataStoreLock.Dispose();
                throw new ApplicationException("Unexpected recursion in UI data update");
            }
            instance = this;
        }

        public void Dispose()
        {
            // The active update is cleared and the lock released before publishing, so event
            // handlers can start a new update without hitting the recursion check.
            instance = null;
            dataStoreLock.Dispose();

            // A test that was both added and removed lands in neither list, and updates are
            // deduplicated by TestName and skip tests that were added or removed.
            EventRouter.Publish(
                new TestDataUpdatedEvent(
                    updatedTests.Distinct(new LambdaComparer<UITest>(e => e.TestName))
                        .Except(newTests.Concat(removedTests))
                        .ToArray(),
                    newTests.Except(removedTests).ToArray(),
                    removedTests.Except(newTests).ToArray()));
        }

        /// <summary>
        /// Each thread has its own active update, so Register calls from other threads are ignored.
        /// </summary>
        [ThreadStatic]
        private static UIDataUpdate instance;

        public static void RegisterTestUpdated(UITest test)
        {
            if (instance == null)
                return;

            instance.updatedTests.Add(test);
        }

        public static void RegisterTestAdded(UITest test)
        {
            if (instance == null)
                return;

            instance.newTests.Add(test);
        }

        public static void RegisterTestRemoved(UITest test)
        {
            if (instance == null)
                return;

            instance.removedTests.Add(test);
        }
    }
}
