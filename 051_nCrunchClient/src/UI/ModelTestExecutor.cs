/*
 * Turns requests to run tests into router events: tests are queued once per snapshot component, a
 * notification reports how many were queued, and a data-updated event tells listeners the tests
 * changed.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.Notifier;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;

namespace nCrunch.Client.UI
{
    public class ModelTestExecutor
    {
        public void ExecuteTests(IList<ModelTest> testsToExecute, bool runTestsInNewProcess = false, bool useDebugger = false, GridNodeId serverToExecuteOn = null)
        {
            // An empty list publishes nothing, not even the notification.
            if (testsToExecute.Count == 0)//if nothing to do - don't create the event
                return;

            // One TestsMarkedForExecutionEvent is sent per snapshot component, carrying the names
            // of that component's tests; five tests from two components give two events.
            foreach (var componentGroup in testsToExecute.GroupBy(t => t.SnapshotComponent))
                EventRouter.Publish(new TestsMarkedForExecutionEvent(
                    componentGroup.Key, 
                    false, 
                    useDebugger,
                    runTestsInNewProcess, 
                    componentGroup.Select(t => t.TestName).ToArray(),
                    serverToExecuteOn
                ));

            // Counts tests across all components: one test reads "1 test", and more read "N
            // tests".
            EventRouter.Publish(new StandardNotificationEvent(testsToExecute.Count + (testsToExecute.Count > 1 ? " tests" : " test") + " queued for execution with high priority"));

            // The requested tests fill the first set; the other two sets are empty.
            EventRouter.Publish(new TestDataUpdatedEvent(testsToExecute.ToHashSet(), new HashSet<ModelTest>(), new HashSet<ModelTest>()));
        }

        public void PassivelyExecuteTestsForComponentsWithNotification(IList<SnapshotComponent> components)
        {
            EventRouter.Publish(new StandardNotificationEvent("Tests for " + components.Count + (components.Count > 1 ? " components" : " component") + " queued for execution"));

            // Each component is queued with a shorter constructor whose second argument is true,
            // unlike the false used by ExecuteTests.
            foreach (var component in components)
                EventRouter.Publish(new TestsMarkedForExecutionEvent(component, true, false, false, null));
        }
    }
}
