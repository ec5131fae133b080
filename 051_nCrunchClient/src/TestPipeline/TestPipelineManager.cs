/*
 * Keeps the processing queue's test execution tasks in step with model, settings and queue events.
 * It queues tests passively when results go stale or tests change, queues high-priority runs on
 * request, and drives churn mode. Every queue change goes through the TestPipelineBuilder, and
 * tests are looked up in the model data store. Churn mode state lives in three fields. Activation
 * clears pending tasks that hold no high-priority tests and then queues candidates. Each capacity
 * event tops the queue up. When no candidates remain, churn mode deactivates itself, and
 * completion is published once every local test task is processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;

namespace nCrunch.Client.TestPipeline
{
    public class TestPipelineManager: ITestPipelineManager
    {
        private IModelDataStore _modelDataStore;
        private TestPipelineBuilder _pipelineBuilder;
        private bool _churnModeActive;
        /// <summary>
        /// Starts true so that capacity events do nothing until churn mode first activates. It is
        /// set false on activation and becomes true again only after deactivation, once every local
        /// test task is processed.
        /// </summary>
        private bool _churnModeCompleted = true;
        /// <summary>
        /// When null, churn mode considers every test; otherwise it considers only tests whose
        /// names are in the set. Targets from repeated activations accumulate until deactivation
        /// resets this to null.
        /// </summary>
        private HashSet<TestName> _churnModeTargets;
        
        public TestPipelineManager()
        {
            _modelDataStore = ServiceLocator.Get<IModelDataStore>();
            _pipelineBuilder = new TestPipelineBuilder();
            
            EventRouter.SubscribeTo<ChurnModeActivatedEvent>(churnModeActivated);
            EventRouter.SubscribeTo<ChurnModeDeactivatedEvent>(churnModeDeactivated);
            EventRouter.SubscribeTo<TestsMarkedForExecutionEvent>(testsMarkedForExecution);
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(testDataUpdated);
            EventRouter.SubscribeTo<TestCriticalDiscoveryDataUpdatedEvent>(testDiscoveryDataUpdated);
            EventRouter.SubscribeTo<TestResultsOutdatedEvent>(testResultsOutdated, default(EventSubscriptionThread), null, 200);
            
            EventRouter.SubscribeTo<TestsToExecuteAutomaticallySettingChangedEvent>(e => testsToExecuteAutomaticallySettingChanged());
            EventRouter.SubscribeTo<ProcessingQueueCapacityAvailableEvent>(processingQueueCapacityUnused);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => pipelineOptimisationPriorityChanged(), default(EventSubscriptionThread), ServiceLocator.Get<ClientSettings>().PipelineOptimisationPriority.Id, 0);
        }

        /// <summary>
        /// Only unprocessed local test tasks are recalculated; running and finished tasks keep
        /// their priority.
        /// </summary>
        private void pipelineOptimisationPriorityChanged() 
        {
            foreach (var task in ServiceLocator.Get<IProcessingQueue>().Tasks.OfType<LocalTestExecutionTask>().Where(t => t.State == TaskState.Unprocessed))
                task.RecalculatePriority();
        }

        /// <summary>
        /// Handles three states. When churn mode is inactive and completed, the method returns at
        /// once. When it is active, the queue is topped up. When it has been deactivated but is not
        /// yet completed, the method waits until every local test task is processed, then publishes
        /// ChurnModeCompletedEvent once.
        /// </summary>
        private void processingQueueCapacityUnused(ProcessingQueueCapacityAvailableEvent e)
        {
            if (!_churnModeActive && _churnModeCompleted)
                return;
            
            if (_churnModeActive)
                queueTestsForChurnMode();
            
            if (!_churnModeActive && !_churnModeCompleted)
            {
                if (ServiceLocator.Get<IProcessingQueue>().Tasks.OfType<LocalTestExecutionTask>().All(t => t.IsProcessed))
                {
                    _churnModeCompleted = true;
                    EventRouter.Publish(new ChurnModeCompletedEvent());
                }
            }
        }

        /// <summary>
        /// An empty or null target list sets the targets to null, so churn mode runs over all
        /// tests. Tasks holding high-priority tests survive the clear; everything else is replaced
        /// by churn tasks.
        /// </summary>
        private void churnModeActivated(ChurnModeActivatedEvent e)
        {
            _churnModeActive = true;
            _churnModeCompleted = false;
            
            if (e.ChurnTargets != null && e.ChurnTargets.Length > 0)
            {
                if (_churnModeTargets == null)
                    _churnModeTargets = new HashSet<TestName>();
                
                // Failures are cleared before targeting because filterTestsForChurnMode skips
                // failing tests and tests with failing fixtures. Without this reset, a failing
                // target would never be churned.
                resetFailingTests(e.ChurnTargets);
                _churnModeTargets.AddRange(e.ChurnTargets);
            }
            else
                _churnModeTargets = null;

            clearAllPendingTestTasksExcludingHighPriorityOnes();
            queueTestsForChurnMode();
        }

        /// <summary>
        /// For each name, the method gathers the test, its fixture and every test in that fixture,
        /// and the HashSet drops duplicates. Inside one ModelDataUpdate, it clears the output of
        /// each gathered test that has run and failed. For example, targeting A.T1 also clears a
        /// failure recorded on its sibling A.T2.
        /// </summary>
        private void resetFailingTests(IList<TestName> tests)
        {
            var allTestsToReset = new HashSet<ModelTest>();
            foreach (var testName in tests)
            {
                var test = _modelDataStore.GetTest(testName);
                allTestsToReset.Add(test);
                allTestsToReset.Add(_modelDataStore.GetTest(testName.TestFixtureName));
                
                foreach (var childTest in _modelDataStore.GetAllTestsForFixture(testName.TestFixtureName))
                    allTestsToReset.Add(childTest);
            }

            using (new ModelDataUpdate())
            {
                foreach (var testToReset in allTestsToReset)
                    if (testToReset.HasRun && testToReset.ExecutionOutput.IsFail)
                        testToReset.ExecutionOutput = null;
            }
        }
        
        private void churnModeDeactivated(ChurnModeDeactivatedEvent e)
        {
            _churnModeActive = false;
            // Clearing the targets means the next activation starts from a fresh set.
            _churnModeTargets = null;
            
            // Only churn mode ending itself discards the queue. A deactivation the user asked for
            // (menu, popup, MCP, Stop, a setting change) lets the queued tasks finish.
            if (!e.DeactivatedByUser)
                clearAllPendingTestTasks();
        }

        private void testsMarkedForExecution(TestsMarkedForExecutionEvent e)
        {
            markTestsForExecution(e);
        }

        /// <summary>
        /// When TestsToTarget is null, the whole component is targeted. Otherwise, each test in an
        /// atomic fixture pulls in all of its fixture's tests so that they run together; duplicates
        /// from this expansion are removed by Distinct below.
        /// </summary>
        private void markTestsForExecution(TestsMarkedForExecutionEvent e)
        {
            IList<ModelTest> testsToTarget;
            
            if (e.TestsToTarget != null)
            {
                testsToTarget = new List<ModelTest>();
                foreach (var testName in e.TestsToTarget)
                {
                    var test = _modelDataStore.GetTest(testName);
                    testsToTarget.Add(test);
                    
                    if (test.DiscoveryData.FixtureIsAtomic)
                        testsToTarget.AddRange(_modelDataStore.GetAllTestsForFixture(test.TestName.TestFixtureName));
                }
            }
            else
                testsToTarget = _modelDataStore.GetAllTestsForComponent(e.ComponentToTest);

            var perfTracker = new PerfTracker();
            
            perfTracker.TrackActivity("Enqueue tests for high priority execution", () =>
            {
                // Fixtures do not directly run, so they are useless to add to the queue
                // Ignored tests should not run either, even in high priority
                testsToTarget = testsToTarget.Where(t => !t.TestName.IsFixtureTest && !t.IsIgnored).Distinct().ToList();

                // ExecutePassively false means high priority. RunInNewProcess supplies a fresh
                // Guid to the modifier.
                var taskIds = _pipelineBuilder.QueueTestsForExecutionReturningTaskIds(
                    e.ComponentToTest, 
                    testsToTarget, 
                    e.UseDebugger,
                    e.NodeToExecuteOn, 
                    !e.ExecutePassively,
                    new DefaultTaskGenerationModifier(e.RunInNewProcess ? Guid.NewGuid() : null),
                    perfTracker);
                
                // The event is published only when at least one task was actually created.
                if (taskIds.Length != 0)
                    EventRouter.Publish(new TestTasksQueuedEvent(taskIds));
            });
        }

        /// <summary>
        /// In churn mode, the deactivation is marked as user-driven, so queued tasks are kept. The
        /// realignment is then deferred through QueuedActionHandler instead of running inline.
        /// </summary>
        private void testsToExecuteAutomaticallySettingChanged()
        {
            if (_churnModeActive)
            {
                EventRouter.Publish(new ChurnModeDeactivatedEvent(deactivatedByUser: true));
                QueuedActionHandler.QueueCoreAction(alignPipelineWithSettingsChanges, false, false);
            }
            else
                alignPipelineWithSettingsChanges();
        }

        /// <summary>
        /// Removes tasks, including processed ones, for non-prioritised tests that no longer match
        /// the automatic selector, then re-queues every test that passes the passive filter.
        /// </summary>
        private void alignPipelineWithSettingsChanges()
        {
            var testsToExecuteAutomatically = ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Get<SelectorNode>();
            var testsToRemove = _modelDataStore.AllTests.Where(t => !t.IsPrioritised.Value && !testsToExecuteAutomatically.Evaluate(t)).ToHashSet();
            var testsAllowedInQueue = filterTestsForPassiveExecution(_modelDataStore.AllTests).ToHashSet();
            // Keeps a removable test when it sits in an atomic fixture with an allowed sibling.
            // For example, if atomic fixture F has T1 matching and T2 not matching, T2 stays
            // because T1 is allowed.
            testsToRemove.RemoveWhere(t => isAtomicTestWithSiblingsAllowedInQueue(t, testsAllowedInQueue));

            _pipelineBuilder.RemoveTestsFromQueue(testsToRemove, considerGridNode: false, null, removeFromProcessedTasks: true);
            queueTestsForPassiveExecution(_modelDataStore.AllTests, CurrentDate.UtcNow);
        }

        /// <summary>
        /// Non-atomic fixtures never protect a test. The fixture's test list includes the test
        /// itself, so an allowed test also returns true.
        /// </summary>
        private bool isAtomicTestWithSiblingsAllowedInQueue(ModelTest test, HashSet<ModelTest> testsAllowedInQueue)
        {
            if (!test.DiscoveryData.FixtureIsAtomic)
                return false;
            
            return _modelDataStore.GetAllTestsForFixture(test.TestName.TestFixtureName).Any(testsAllowedInQueue.Contains);
        }

        private void testResultsOutdated(TestResultsOutdatedEvent e)
        {
            queueTestsForPassiveExecution(e.Tests, e.UserActionTimeStamp);
        }

        /// <summary>
        /// Removed tests are dequeued even during churn mode, but new and updated tests are handled
        /// only outside it. Updated tests are never re-queued here. Only prioritised ones are left
        /// alone, and the rest that fail the passive filter are dequeued unless an atomic sibling
        /// is allowed.
        /// </summary>
        private void testDataUpdated(TestDataUpdatedEvent e)
        {
            if (e.RemovedTests.Count > 0)
                _pipelineBuilder.RemoveTestsFromQueue(e.RemovedTests, considerGridNode: false, gridNodeId: null, removeFromProcessedTasks: false);

            if (_churnModeActive)
                return;
            
            if (e.NewTests.Count > 0)
                queueTestsForPassiveExecution(e.NewTests, CurrentDate.UtcNow);

            if (e.UpdatedTests.Count > 0)
            {
                var updatedTests = e.UpdatedTests.Where(t => !t.IsPrioritised.Value).ToArray();
                var testsAllowedInQueue = filterTestsForPassiveExecution(updatedTests).ToHashSet();
                
                var testsToRemove = updatedTests.ToHashSet();
                foreach (var allowedTest in testsAllowedInQueue)
                    testsToRemove.Remove(allowedTest);
                
                testsToRemove.RemoveWhere(t => isAtomicTestWithSiblingsAllowedInQueue(t, testsAllowedInQueue));

                _pipelineBuilder.RemoveTestsFromQueue(testsToRemove, considerGridNode: false, gridNodeId: null, removeFromProcessedTasks: false);
            }
        }

        /// <summary>
        /// A critical discovery change drops every task for these tests, processed ones included,
        /// and then queues them again passively.
        /// </summary>
        private void testDiscoveryDataUpdated(TestCriticalDiscoveryDataUpdatedEvent e)
        {
            _pipelineBuilder.RemoveTestsFromQueue(e.UpdatedTests.ToHashSet(), considerGridNode: false, gridNodeId: null, removeFromProcessedTasks: true);
            
            queueTestsForPassiveExecution(e.UpdatedTests, CurrentDate.UtcNow);
        }

        private void queueTestsForPassiveExecution(IEnumerable<ModelTest> testsToQueue, DateTime userActionTimeStamp)
        {
            // Timing is measured from the user action timestamp passed in, not from when the event
            // arrives.
            var perfTracker = new PerfTracker(CurrentDate.UtcNow, userActionTimeStamp);

            IEnumerable<IGrouping<SnapshotComponent, ModelTest>> testsToQueueByComponent = null;
            
            perfTracker.TrackActivity("Filter tests to identify execution targets", () =>
            {
                var filteredTestsView = filterTestsForPassiveExecution(testsToQueue);
                // Tests are grouped by SnapshotComponent because the builder queues tasks one
                // component at a time.
                testsToQueueByComponent = filteredTestsView.GroupBy(t => t.SnapshotComponent);
            });

            perfTracker.TrackActivity("Enqueue tests for execution with normal priority", () =>
            {
                foreach (var testsByComponent in testsToQueueByComponent)
                    _pipelineBuilder.QueueTestsForExecutionReturningTaskIds(
                        testsByComponent.Key,
                        testsByComponent.ToList(),
                        useDebugger: false,
                        nodeToExecuteOn: null,
                        executeWithHighPriority: false,
                        new DefaultTaskGenerationModifier(null),
                        perfTracker);
            });
        }
        
        private void queueTestsForChurnMode()
        {
	        // There's a chance this may run every time we pop work off the queue.
	        var perfTracker = new PerfTracker(CurrentDate.UtcNow, CurrentDate.UtcNow);

	        IEnumerable<IGrouping<SnapshotComponent, ModelTest>> testsToQueueByComponent = null;

	        var testsToQueue = _modelDataStore.AllTests;
	        List<ModelTest> tests = null;

	        perfTracker.TrackActivity("Filter tests to identify churn mode targets", () =>
	        {
		        // When nothing qualifies, churn mode ends itself with a non-user deactivation.
		        // That clears pending tasks and leaves testsToQueueByComponent null, which stops
		        // the method below.
		        tests = filterTestsForChurnMode(testsToQueue);

		        if (!tests.Any())
		        {
			        EventRouter.Publish(new ChurnModeDeactivatedEvent(deactivatedByUser: false));
			        return;
		        }

		        // Guard against queueing a Test multiple times.
		        var testsAlreadyInQueue = ServiceLocator.Get<IProcessingQueue>().Tasks
			        .OfType<LocalTestExecutionTask>()
			        .Where(t => t.State == TaskState.Unprocessed)
			        .SelectMany(t => t.TestGroupsToExecute)
			        .SelectMany(t => t.Tests)
			        .ToHashSet();
		        
		        // Tests already held in unprocessed local tasks are excluded, so a refill never
		        // duplicates them.
		        testsToQueueByComponent = tests
			        .Where(t => !testsAlreadyInQueue.Contains(t))
			        .GroupBy(t => t.SnapshotComponent);

	        });

	        // Check here to prevent a circular call and perfTracker second start
	        if (testsToQueueByComponent == null)
		        return;
	        
	        perfTracker.TrackActivity("Enqueue tests for execution with random priority", () =>
	        {
		        // The default of 1000 applies only when no unprocessed task exists. Otherwise the
		        // value is set 10 below the lowest pending priority; for example, a minimum of 250
		        // gives 240.
		        int churnModeTestPriority = 1000;

		        var allUnprocessedTasks = ServiceLocator.Get<IProcessingQueue>().Tasks
			        .OfType<LocalTestExecutionTask>()
			        .Where(t => t.State == TaskState.Unprocessed);

		        if (allUnprocessedTasks.Any())
		        {
			        churnModeTestPriority = allUnprocessedTasks.Min(t => t.Priority) - 10;
		        }

		        foreach (var testsByComponent in testsToQueueByComponent)
			        _pipelineBuilder.QueueTestsForExecutionReturningTaskIds(
				        testsByComponent.Key,
				        testsByComponent.ToList(),
				        useDebugger: false,
				        /*nodeToExecuteOn*/ null,
				        executeWithHighPriority: false,
				        new ChurnModeTaskGenerationModifier(churnModeTestPriority),
				        perfTracker);
	        });
        }

        /// <summary>
        /// Skips ignored tests, fixture tests, tests in components no longer in use, tests not
        /// matching the automatic execution selector, and tests already executing against the
        /// current snapshot version. A test running on an older snapshot version is still returned.
        /// </summary>
        private List<ModelTest> filterTestsForPassiveExecution(IEnumerable<ModelTest> tests)
        {
        	var filteredTests = new List<ModelTest>();
        	var testsToExecuteAutomatically = ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Get<SelectorNode>();
        	var currentSnapshotVersion = ServiceLocator.Get<ISnapshot>().Version;

        	foreach (var test in tests)
        	{
        		if (test.IsIgnored)
        			continue;

        		if (test.TestName.IsFixtureTest)
        			continue;

        		if (test.SnapshotComponent.IsNoLongerInUse)
        			continue;

        		if (!testsToExecuteAutomatically.Evaluate(test))
        			continue;

        		if (testIsAlreadyExecutingWithSnapshotVersion(test, currentSnapshotVersion))
        			continue;

        		filteredTests.Add(test);
        	}

        	return filteredTests;
        }

        /// <summary>
        /// Unlike the passive filter, this one ignores the automatic selector. It also skips
        /// prioritised tests, tests outside a non-null target set, and tests that fail or whose
        /// fixture fails.
        /// </summary>
        private List<ModelTest> filterTestsForChurnMode(IEnumerable<ModelTest> tests)
        {
	        var filteredTests = new List<ModelTest>();

	        foreach (var test in tests)
	        {
				if (test.IsIgnored)
					continue;

				if (test.TestName.IsFixtureTest)
					continue;

				if (test.SnapshotComponent.IsNoLongerInUse)
					continue;

				if (test.IsPrioritised.Value)
					continue;
				
				if (_churnModeTargets != null && !_churnModeTargets.Contains(test.TestName))
					continue;

				if (isFailingTestOrHasFailingFixture(test))
					continue;
				
				filteredTests.Add(test);
	        }

	        return filteredTests;
        }

        /// <summary>
        /// Returns true when the test itself ran and failed, or when its fixture ran and failed. A
        /// fixture that has not run counts as not failing.
        /// </summary>
        private bool isFailingTestOrHasFailingFixture(ModelTest test)
        {
	        if (test.HasRun && test.ExecutionOutput.IsFail)
		        return true;

	        var fixture = _modelDataStore.GetTest(test.TestName.TestFixtureName);

	        if (!fixture.HasRun)
		        return false;
	        
	        if (fixture.HasRun && fixture.ExecutionOutput.IsFail)
		        return true;
	        
	        return false;
        }

        private bool testIsAlreadyExecutingWithSnapshotVersion(ModelTest test, int snapshotVersion)
        {
        	// An empty ExecutingTasks collection returns false without scanning.
        	return test.ExecutingTasks.Count > 0 && test.ExecutingTasks.Any(t => t.SnapshotVersion == snapshotVersion);
        }

        private void clearAllPendingTestTasks()
        {
            // Clears pending test tasks across every component, since the predicate accepts all
            // tasks.
            _pipelineBuilder.ClearPendingTestTasks(_modelDataStore.GetAllComponents().Select(c => c.SnapshotComponent).ToArray(), t => true);
        }
        
        private void clearAllPendingTestTasksExcludingHighPriorityOnes()
        {
	        // Tasks that contain high-priority tests are kept, so explicit user runs survive churn
	        // activation.
	        _pipelineBuilder.ClearPendingTestTasks(_modelDataStore.GetAllComponents().Select(c => c.SnapshotComponent).ToArray(), t => !t.ContainsHighPriorityTests);
        }

        /// <summary>
        /// During churn mode, stopping only publishes a user deactivation, which keeps tasks
        /// already queued. Otherwise all pending test tasks are cleared.
        /// </summary>
        public void StopProcessing()
        {
            if (_churnModeActive)
            {
                EventRouter.Publish(new ChurnModeDeactivatedEvent(deactivatedByUser: true));
                return;
            }
            
            clearAllPendingTestTasks();
        }
    }
}
