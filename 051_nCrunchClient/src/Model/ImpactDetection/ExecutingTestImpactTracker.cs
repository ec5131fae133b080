/*
 * Records which methods and classes are reported as impacted while each test execution task is
 * running, so a caller can later ask whether code a test covers changed during that run. The
 * constructor subscribes to start, abort and completion events through EventRouter. Start opens an
 * empty record keyed by task id, and abort or completion drops it. The two Store methods append an
 * impacted item to every record open at that moment, so only tasks started earlier and not yet
 * finished see it. The query method reads one record and must run before that task's abort or
 * completion event removes it.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ImpactDetection
{
    public class ExecutingTestImpactTracker
    {
        public ExecutingTestImpactTracker()
        {
            EventRouter.SubscribeTo<TestExecutionStartedEvent>(TestExecutionStarted);
            EventRouter.SubscribeTo<TestExecutionAbortedEvent>(TestExecutionAborted);
            EventRouter.SubscribeTo<TestExecutionCompletedEvent>(TestExecutionCompleted);
        }

        private void TestExecutionStarted(TestExecutionStartedEvent e)
        {
            // Assigning by key instead of using Add means a repeated start event for the same task
            // id swaps in a fresh empty record rather than throwing.
            _testRuns[e.TaskId] = new ItemsImpactedDuringTestTaskRun(e.TaskId);
        }

        private void TestExecutionAborted(TestExecutionAbortedEvent e)
        {
            _testRuns.Remove(e.TaskId);
        }

        private void TestExecutionCompleted(TestExecutionCompletedEvent e)
        {
            _testRuns.Remove(e.TaskId);
        }

        public int? GetHighestSnapshotVersionTestWasImpactedInWhileItWasRunning(Guid testExecutionTaskId, ModelTest modelTest)
        {
            // The dictionary indexer throws for an unknown task id, so this only works between the
            // start event and the completion or abort event for that task.
            var executedTest = _testRuns[testExecutionTaskId];

            // Starts at -1 so that any matching item with version 0 or higher replaces it; if
            // nothing matches, the value stays -1 and the method returns null.
            var highestSnapshotVersion = -1;
            foreach (var impactedMethod in executedTest.ImpactedMethods)
            {
                // A null result is treated as the test covering nothing in that component, so the
                // item is skipped.
                var classMethodIds = modelTest.CoveredClassMethodIdsByComponentUniqueName.TryGet(impactedMethod.ComponentUniqueName);
                if (classMethodIds != null && classMethodIds.Contains(impactedMethod.Id))
                {
                    if (impactedMethod.SnapshotVersion > highestSnapshotVersion)
                        highestSnapshotVersion = impactedMethod.SnapshotVersion;
                }
            }

            foreach (var impactedClass in executedTest.ImpactedClasses)
            {
                // This loop checks the covered class id map, not the method id map; for example,
                // methods matched at versions 3 and 7 and a class matched at 5 give a result of 7.
                var classMethodIds = modelTest.CoveredClassIdsByComponentUniqueName.TryGet(impactedClass.ComponentUniqueName);
                if (classMethodIds != null && classMethodIds.Contains(impactedClass.Id))
                {
                    if (impactedClass.SnapshotVersion > highestSnapshotVersion)
                        highestSnapshotVersion = impactedClass.SnapshotVersion;
                }
            }

            return highestSnapshotVersion >= 0 ? highestSnapshotVersion : null;
        }

        public void StoreImpactedMethodForFutureCheckingAgainstExecutingTests(ComponentUniqueName componentUniqueName, ulong classMethodId, int snapshotVersion)
        {
            var impactedMethod = new ImpactedItem(componentUniqueName, classMethodId, snapshotVersion);
            // Only records open at this moment receive the item; a task started afterwards never
            // sees it.
            foreach (var itemsImpactedDuringTestTaskRun in _testRuns.Values)
                itemsImpactedDuringTestTaskRun.ImpactedMethods.Add(impactedMethod);
        }

        public void StoreImpactedClassForFutureCheckingAgainstExecutingTests(ComponentUniqueName componentUniqueName, ulong declaringClassId, int snapshotVersion)
        {
            var impactedClass = new ImpactedItem(componentUniqueName, declaringClassId, snapshotVersion);
            foreach (var itemsImpactedDuringTestTaskRun in _testRuns.Values)
                itemsImpactedDuringTestTaskRun.ImpactedClasses.Add(impactedClass);
        }

        /// <summary>
        /// Keyed by the test execution task id from the start, abort and completion events.
        /// </summary>
        private IDictionary<Guid, ItemsImpactedDuringTestTaskRun> _testRuns = new Dictionary<Guid, ItemsImpactedDuringTestTaskRun>();
    }
}
