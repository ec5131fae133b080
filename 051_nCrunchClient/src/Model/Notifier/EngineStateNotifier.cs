/*
 * Turns engine, IDE build, churn-mode and processing-queue events into one engine status line plus
 * optional static notices. Handlers update private flags and then publish the private
 * NotificationRequiredEvent. Its subscription carries a 1000 ms throttle delay and is the only
 * caller of issueStateNotification. That method returns early while the engine is disabled.
 * Otherwise it chooses the first applicable message: IDE build or churn mode, then high-priority
 * tests and what blocks them, then failing builds, then a queue and test summary. State messages
 * go out as EngineStateNotificationEvent, and unless told otherwise each is followed by
 * StaticEngineEventsClearedEvent.
 */
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Grid;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;
using nCrunch.Core.Settings;
using System;
using System.Collections.Generic;

namespace nCrunch.Client.Model.Notifier
{
    public class EngineStateNotifier
    {
        public EngineStateNotifier()
        {
            // Enable and disable events publish their fixed messages directly and also set the
            // gate that issueStateNotification checks.
            EventRouter.SubscribeTo<EngineEnabledEvent>(engineEnabled);
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);

            // Queue changes only request a recalculation; they do not build a message themselves.
            EventRouter.SubscribeTo<TaskQueuedEvent>(e => notificationRequired());
            EventRouter.SubscribeTo<TasksRemovedFromQueueEvent>(e => notificationRequired());
            EventRouter.SubscribeTo<TaskStateChangedEvent>(e => notificationRequired());
            // Every recalculation request arrives here with a 1000 ms throttle delay passed to the
            // router, instead of the status being rebuilt inside each handler.
            EventRouter.SubscribeTo<NotificationRequiredEvent>(e => issueStateNotification(), throttleDelayInMilliseconds: 1000);
            EventRouter.SubscribeTo<DteBuildStartedEvent>(dteBuildStarted);
            EventRouter.SubscribeTo<DteBuildFinishedEvent>(dteBuildFinished);

            EventRouter.SubscribeTo<AllProjectsAddedEvent>(allProjectsAdded);
            EventRouter.SubscribeTo<ChurnModeActivatedEvent>(churnModeActivated);
            EventRouter.SubscribeTo<ChurnModeDeactivatedEvent>(churnModeDeactivated);
            EventRouter.SubscribeTo<ChurnModeCompletedEvent>(churnModeCompleted);

            // The queue, data store and grid client are resolved once here; the message-building
            // methods read them on every recalculation.
            _dataStore = ServiceLocator.Get<IModelDataStore>();
            _queue = ServiceLocator.Get<IProcessingQueue>();
            _gridClient = ServiceLocator.Get<IGridClient>();
        }

        /// <summary>
        /// Clears both churn flags, so the next recalculation falls through to the high-priority,
        /// build-failure and summary checks. _churnModeTargets is left as it is.
        /// </summary>
        private void churnModeCompleted(ChurnModeCompletedEvent obj)
        {
            _churnModeActive = false;
            _churnModeWindingDown = false;
            notificationRequired();
        }

        /// <summary>
        /// Leaves _churnModeActive set, so the churn branch keeps showing "finishing the remaining
        /// tasks" until ChurnModeCompletedEvent arrives.
        /// </summary>
        private void churnModeDeactivated(ChurnModeDeactivatedEvent e)
        {

            _churnModeWindingDown = true;
            notificationRequired();
        }

        /// <summary>
        /// Targets build up across activations, even after completion, because nothing else clears
        /// them. For example, activating with A and B and then with C reports 3 tests. An
        /// activation with no targets sets the set to null, which means "churn all tests".
        /// </summary>
        private void churnModeActivated(ChurnModeActivatedEvent e)
        {
            _churnModeActive = true;
            _churnModeWindingDown = false;

            if (e.ChurnTargets != null && e.ChurnTargets.Any())
            {
                if (_churnModeTargets == null)
                    _churnModeTargets = new HashSet<TestName>(e.ChurnTargets);
                else
                    _churnModeTargets.AddRange(e.ChurnTargets);
            }
            else
            {
                _churnModeTargets = null;
            }
            
            notificationRequired();
        }

        private void allProjectsAdded(AllProjectsAddedEvent e)
        {
            // Publishes at once rather than through the throttled path, and does not check
            // _systemEnabled. Three components give an "initialised" message with the pluralised
            // project count; zero components give the Error-coloured message.
            var count = ServiceLocator.Get<ISnapshot>().SnapshotComponents.Count;

            if (count > 0)
                publishStateNotification("NCrunch engine is initialised.  " + count + " supported project".PluraliseWhere(count > 1) + " detected", EngineStateNotificationEvent.Default);
            else
                publishStateNotification("No supported projects detected", EngineStateNotificationEvent.Error);
        }

        private void dteBuildStarted(DteBuildStartedEvent e)
        {
            // While this flag is set, tryIssueHighPriorityNotificationMessage always reports the
            // IDE build and nothing else.
            _dteIsBuilding = true;
            notificationRequired();
        }

        private void dteBuildFinished(DteBuildFinishedEvent e)
        {
            _dteIsBuilding = false;
            notificationRequired();
        }

        /// <summary>
        /// Publishes the "initialising" message straight away without clearing static events. It
        /// requests no recalculation, so the full status appears on the next triggering event.
        /// </summary>
        private void engineEnabled(EngineEnabledEvent e)
        {
            _systemEnabled = true;
            EventRouter.Publish(new EngineStateNotificationEvent("NCrunch engine is initialising", EngineStateNotificationEvent.Default));
        }

        private void systemDisabled(SystemDisabledEvent e)
        {
            _systemEnabled = false;
            EventRouter.Publish(new EngineStateNotificationEvent("NCrunch engine is disabled", EngineStateNotificationEvent.Default));
        }

        private void notificationRequired()
        {
            EventRouter.Publish(new NotificationRequiredEvent());
        }

        /// <summary>
        /// Each try method returns true only after it has published. The order therefore decides
        /// which message wins, and the test summary appears only when nothing more urgent applies.
        /// </summary>
        private void issueStateNotification()
        {
            if (!_systemEnabled)
                return;

            if (tryIssueHighPriorityNotificationMessage())
                return;

            if (tryIssueBuildFailureNotificationMessage())
                return;

            issueTestSummaryNotificationMessage();
        }

        /// <summary>
        /// Static notices go out as StandardNotificationEvent with isStatic set. Callers pair them
        /// with publishStateNotification(..., false), so the same recalculation does not clear them
        /// straight away.
        /// </summary>
        private void publishStaticEventNotification(string message)
        {
            EventRouter.Publish(new StandardNotificationEvent(message, isStatic: true));
        }

        /// <summary>
        /// Each ordinary state message clears earlier static notices by default. The
        /// waiting-for-resources paths pass false to keep the notice they have just published.
        /// </summary>
        private void publishStateNotification(string message, LightweightColor color, bool clearStaticEvents = true)
        {
            EventRouter.Publish(new EngineStateNotificationEvent(message, color));

            if (clearStaticEvents)
                EventRouter.Publish(new StaticEngineEventsClearedEvent());
        }

        /// <summary>
        /// Returns true when it published a message and false only when no unprocessed
        /// high-priority test tasks exist. Waiting states use the Action colour.
        /// </summary>
        private bool tryIssueHighPriorityNotificationMessage()
        {
            var requiredColor = EngineStateNotificationEvent.Action;
            var buildTasks = _queue.Tasks.OfType<LocalBuildTask>().ToArray();
            
            if (_dteIsBuilding)
            {
                // "Pausing" means a task is still running on the local node; otherwise local
                // processing has already "paused".
                if (_queue.Tasks.Any(t => t.IsBeingProcessed && t.GridNodeToExecuteOn == GridNodeId.Local))
                    publishStateNotification("Local processing is pausing to wait for your IDE to complete a build of the foreground solution", EngineStateNotificationEvent.Default);
                else
                    publishStateNotification("Local processing has paused to wait for your IDE to complete a build of the foreground solution", EngineStateNotificationEvent.Default);
                
                return true;
            }            

            if (_churnModeActive)
            {
                // Winding down takes precedence. One target gives the singular wording, a set of 4
                // gives "churning 4 tests until they fail", and null targets give the all-tests
                // message.
                if (_churnModeWindingDown)
                    publishStateNotification("Churn mode deactivated; engine is finishing the remaining tasks.", EngineStateNotificationEvent.Default);
                else if (_churnModeTargets != null)
                {
                    if (_churnModeTargets.Count == 1)
                        publishStateNotification("NCrunch is churning 1 test until it fails", EngineStateNotificationEvent.Default);
                    else
                        publishStateNotification("NCrunch is churning " + _churnModeTargets.Count + " tests until they fail", EngineStateNotificationEvent.Default);
                }   
                else
                    publishStateNotification("NCrunch is churning all tests endlessly to surface intermittent test failures", EngineStateNotificationEvent.Default);                

                return true;
            }            

            // Only tasks not yet processed that hold high-priority tests count; the total below
            // adds their TestCount values, so two tasks of 3 and 2 give 5.
            var highPriorityTestTasks = _queue.Tasks.OfType<LocalTestExecutionTask>()
                .Where(t => !t.IsProcessed && t.ContainsHighPriorityTests)
                .ToArray();

            if (highPriorityTestTasks.Length == 0)
                return false;

            var totalHighPriorityTests = highPriorityTestTasks.Sum(t => t.TestCount);

            // A failed build is checked before an in-progress build, so with one failed and one
            // running build task the Error-coloured "build is failing" message is shown.
            if (buildTasks.Any(t => t.State == TaskState.ProcessingFailed))
            {
                publishStateNotification(createHighPriorityQueuedMessage(totalHighPriorityTests) + " - build is failing", EngineStateNotificationEvent.Error);
                return true;
            }

            if (buildTasks.Any(t => t.IsBeingProcessed))
            {
                publishStateNotification(createHighPriorityQueuedMessage(totalHighPriorityTests) + " - build in progress", requiredColor);
                return true;
            }

            // Running tasks without high-priority tests are what may hold the resources the
            // high-priority tasks need; their usage stamps are merged into one.
            var otherTestTasksInProgress = _queue.Tasks.OfType<LocalTestExecutionTask>()
                .Where(t => t.IsBeingProcessed && !t.ContainsHighPriorityTests)
                .ToArray();

            var resourcesInUse = getResourcesInUseByTasks(otherTestTasksInProgress);

            // This branch runs only on a single computer and only when every high-priority task
            // conflicts with the merged in-use resources.
            if (allTasksAreConflictingWithUsedResources(highPriorityTestTasks, resourcesInUse))
            {
                var allConflictingResources = getAllConflictingResourcesForTasks(highPriorityTestTasks, resourcesInUse);

                // With more than one conflicting entry, a generic mutually-exclusive-resources
                // message is shown instead of naming one.
                if (allConflictingResources.Count > 1)
                {
                    publishStaticEventNotification("Waiting for other tests to stop using mutually exclusive resources");
                    publishStateNotification("Engine is waiting for mutually exclusive resources to become available before executing high priority test".PluraliseWhere(totalHighPriorityTests > 1), requiredColor, false);                    
                    return true;
                }

                // Count is not above 1 at this point, so Single expects exactly one entry.
                var singleConflict = allConflictingResources.Single();
                // Particular resource names get their own wording: the parallel-disabled marker,
                // the test runner, and names with a leading '!'.
                if (singleConflict == "Parallel Testing Disabled")
                {
                    publishStaticEventNotification("Parallel execution is disabled - waiting for other tests to finish first");
                    publishStateNotification($"Engine is waiting for other tests to finish executing before executing high priority {("test".PluraliseWhere(totalHighPriorityTests > 1))} because parallel execution is disabled for this solution", requiredColor, false);
                    return true;
                }

                if (singleConflict == "Test Runner")
                {
                    // If running tasks use the test runner inclusively, the waiting tests are
                    // described as serial; otherwise the running ones are.
                    if (resourcesInUse.InclusivelyUsedResources.Contains("Test Runner"))
                    {
                        publishStaticEventNotification("Waiting for conflicting tests to finish first");
                        publishStateNotification("Engine is waiting for conflicting tests to finish executing before executing prioritised serial tests", requiredColor, false);
                    }
                    else
                    {
                        publishStaticEventNotification("Waiting for serial tests to finish first");
                        publishStateNotification($"Engine is waiting for serial {("test".PluraliseWhere(totalHighPriorityTests > 1))} to finish executing before executing high priority test", requiredColor, false);
                    }

                    return true;
                }

                // A leading '!' marks the entry as a test name; the name is stripped and shortened
                // so the message can name the running test.
                if (singleConflict.StartsWith("!"))
                {
                    var testName = getShortTestName(singleConflict.TrimStart('!'));
                    publishStaticEventNotification("Waiting for existing run of test '" + testName + "' to finish");
                    publishStateNotification(("Engine is waiting for existing run of test '{0}' to finish before executing high priority test".PluraliseWhere(totalHighPriorityTests > 1)).FormatString(testName), requiredColor, false);
                    return true;
                }

                publishStaticEventNotification("Waiting for other tests to stop using the resource '" + singleConflict + "'");
                publishStateNotification(("Engine is waiting for mutually exclusive resource '{0}' to become available before executing high priority test".PluraliseWhere(totalHighPriorityTests > 1)).FormatString(singleConflict), requiredColor, false);
                return true;
            }

            // Capacity is the local thread setting plus total grid capacity. For example, 2
            // threads plus 4 grid slots gives 6, so 6 running non-priority test tasks mean the
            // high-priority tests are waiting for execution resources.
            if (otherTestTasksInProgress.Length >= (int)ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get() + ServiceLocator.Get<IGridClient>().GetTotalGridCapacity())                               
            {
                publishStaticEventNotification("Waiting for engine resources to become available");
                publishStateNotification("Engine is waiting for execution resources to become available before executing high priority test".PluraliseWhere(totalHighPriorityTests > 1), requiredColor, false);
                return true;
            }
            
            // Nothing is blocking, so the message only reports that the high-priority tests are
            // queued; this path also clears static notices.
            publishStateNotification(createHighPriorityQueuedMessage(totalHighPriorityTests), requiredColor);
            return true;
        }

        private string getShortTestName(string conflictingResourceName)
        {
            // Strips '!' itself, so callers may pass the name with or without the prefix.
            conflictingResourceName = conflictingResourceName.TrimStart('!');

            return TestName.GetTextAfterLastPeriodOutsideParameters(conflictingResourceName);
        }

        private string createHighPriorityQueuedMessage(int highPriorityTests)
        {
            // Returns "1 high priority test..." for 1 and, for example, "3 high priority tests..."
            // for 3. Values of 0 or less also give the singular text, but callers pass a total
            // drawn from a non-empty task list.
            return highPriorityTests > 1 ? ($"{highPriorityTests} high priority tests are queued for execution") : ($"1 high priority test is queued for execution");
        }

        private bool allTasksAreConflictingWithUsedResources(LocalTestExecutionTask[] highPriorityTestTasks, ResourceUsageStamp resourcesInUse)
        {
            // On more than one computer this returns false, so no resource-conflict message is
            // given there.
            return isUsingJustOneComputer() && highPriorityTestTasks.All(t => t.ResourcesUsed.IsInConflictWith(resourcesInUse));
        }

        private bool isUsingJustOneComputer()
        {
            // Counts active grid nodes plus one for the local machine when it has processing
            // threads. For example, 0 nodes and 2 threads make 1, which is true; 1 node and 2
            // threads make 2, which is false; 1 node and 0 threads make 1, which is true.
            return _gridClient.GetActiveNodes().Count + (ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get() > 0 ? 1 : 0) == 1;
        }

        private ResourceUsageStamp getResourcesInUseByTasks(LocalTestExecutionTask[] otherTestTasksInProgress)
        {
            // Starts from a stamp built with two nulls and merges each running task's usage, so an
            // empty task array leaves that starting stamp.
            var stampInUse = new ResourceUsageStamp(null, null);
            foreach (var task in otherTestTasksInProgress)
                stampInUse = stampInUse.MergeWith(task.ResourcesUsed);

            return stampInUse;
        }
        
        private List<string> getAllConflictingResourcesForTasks(LocalTestExecutionTask[] highPriorityTestTasks, ResourceUsageStamp resourcesInUse)
        {
            // Gathers each high-priority task's conflicts in task order without merging them.
            var conflictingResources = new List<string>();
            foreach (var task in highPriorityTestTasks)
                conflictingResources.AddRange(task.ResourcesUsed.GetConflictingResources(resourcesInUse));

            return conflictingResources;
        }

        private bool tryIssueBuildFailureNotificationMessage()
        {
            // Distinct keeps the first build task seen for each target component, and only those
            // tasks are tested for ProcessingFailed. Each component therefore adds at most one to
            // the count.
            var failedBuildCount = _queue.Tasks
                .OfType<LocalBuildTask>()
                .Distinct(new LambdaEqualityComparer<LocalBuildTask>(t => t.TargetComponent))
                .Count(t => t.State == TaskState.ProcessingFailed);

            if (failedBuildCount == 0)
                return false;

            publishStateNotification(
                failedBuildCount > 1 ? ($"{failedBuildCount} projects are failing to build") : "1 project is failing to build",  
                EngineStateNotificationEvent.Error
            );

            return true;
        }
        
        private void issueTestSummaryNotificationMessage()
        {
            // Sums TestCount over unprocessed test tasks. Fixture tests are left out of every
            // count below.
            var totalTestCount = _queue.Tasks
                .OfType<LocalTestExecutionTask>()
                .Where(t => !t.IsProcessed)
                .Sum(t => t.TestCount);

            var allTests = _dataStore.AllTests
                .Where(t => !t.TestName.IsFixtureTest)
                .ToArray();

            var monitoredTests = allTests.Count();
            var ignoredTests = allTests.Count(t => t.IsIgnored);
            // A failing test must have run, have failing output and not be ignored.
            var failingTests = allTests.Count(t => t.HasRun && t.ExecutionOutput.IsFail && !t.IsIgnored);

            string message;

            if (totalTestCount == 0)
                message = "No tests are";
            else if (totalTestCount == 1)
                message = "1 test is";
            else
                message = totalTestCount + " tests are";

            // The monitored count leaves out ignored tests. For 3 queued, 10 monitored, 2 ignored
            // and 1 failing, the message reads "3 tests are queued for execution.  Monitoring 8
            // tests (1 failing), with 2 tests ignored".
            message += $" queued for execution.  Monitoring {pluraliseTestCount(monitoredTests - ignoredTests)}";

            if (failingTests > 0)
                message += " (" + failingTests + " failing)";

            message += ", with " + pluraliseTestCount(ignoredTests) + " ignored";

            // Coverage extraction progress is added only while a local build task is being
            // processed.
            if (_queue.Tasks.Any(t => t.IsBeingProcessed && t is LocalBuildTask))
            {
                message += " - build in progress";

                var extractionMonitor = ServiceLocator.Get<CoverageReportStructureExtractionMonitor>();
                if (extractionMonitor.IsExtracting)
                    message += " extracting data for OpenCover report " + extractionMonitor.Progress;
            }

            // Any failing test turns the summary Error-coloured.
            publishStateNotification(message, failingTests > 0 ? EngineStateNotificationEvent.Error : EngineStateNotificationEvent.Default);
        }

        /// <summary>
        /// Returns "no tests" for 0, "1 test" for 1, and for example "5 tests" for 5.
        /// </summary>
        private string pluraliseTestCount(int count)
        {
            string message;
            if (count == 0)
                message = "no tests";
            else if (count == 1)
                message = "1 test";
            else
                message = count + " tests";
            return message;
        }

        private IModelDataStore _dataStore;
        private IProcessingQueue _queue;
        /// <summary>
        /// The gate for issueStateNotification: false until EngineEnabledEvent, and false again
        /// after SystemDisabledEvent.
        /// </summary>
        private bool _systemEnabled;
        private IGridClient _gridClient;
        private bool _dteIsBuilding;
        private bool _churnModeActive;
        private bool _churnModeWindingDown;
        /// <summary>
        /// Null means all tests are being churned; otherwise it holds the accumulated target names.
        /// </summary>
        private HashSet<TestName> _churnModeTargets;

        /// <summary>
        /// Private, so only this class publishes it. Its throttled subscription is where all
        /// recalculation requests meet.
        /// </summary>
        private class NotificationRequiredEvent : RoutedEvent
        {
            protected override string GetEventSummary()
            {
                return null;
            }
        }
    }
}
