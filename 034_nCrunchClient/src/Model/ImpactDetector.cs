/*
 * Decides which tests a code change affects by reacting to routed model, engine and test-execution
 * events, and marks those tests as outdated. When class method data changes in WatchAssembly mode,
 * methods whose hash changed or that disappeared are matched against the tests covering them.
 * Those methods are also appended to a per-task list for every test run in progress. When a run
 * succeeds, each finished test's coverage is rebuilt and checked against that list, so tests that
 * newly cover a changed method are caught too. Marking writes LastImpactedInSnapshotVersion inside
 * a ModelDataUpdate and publishes TestResultsOutdatedEvent; component edits and synchronisations
 * mark every test covering the component or its upward dependencies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class ImpactDetector
    {
        private IModelDataStore m_ModelDataStore;

        private ILogger m_Logger;

        /// <summary>
        /// Holds one list per running task, from TestExecutionStarted until the task is aborted or
        /// completes. AppendClassMethodToImpactAssert appends to every list present. Every access
        /// locks the dictionary itself, because all handlers subscribe with
        /// EventSubscriptionThread.Any and may run concurrently.
        /// </summary>
        private readonly IDictionary<Guid, IList<ImpactedClassMethod>> m_ImpactedClassMethodsPerTaskId 
            = new Dictionary<Guid, IList<ImpactedClassMethod>>();

        public ImpactDetector()
        {
            EventRouter.SubscribeTo<Model.ModelEvents.ComponentsSynchronisedEvent>(OnComponentsSynchronised, EventSubscriptionThread.Any);
            EventRouter.SubscribeTo<ComponentMemberUpdatedEvent>(ComponentMemberUpdated, EventSubscriptionThread.Any);
            EventRouter.SubscribeTo<Model.ModelEvents.ComponentClassMethodDataUpdatedEvent>(OnComponentClassMethodDataUpdated, EventSubscriptionThread.Any);
            EventRouter.SubscribeTo<Model.ModelEvents.TestDataUpdatedEvent>(OnTestDataUpdated, EventSubscriptionThread.Any);
            EventRouter.SubscribeTo<EngineModeSwitchCompletedEvent>(OnEngineModeSwitchCompleted, EventSubscriptionThread.Any);
            EventRouter.SubscribeTo<TestExecutionStartedEvent>(OnTestExecutionStarted, EventSubscriptionThread.Any);
            EventRouter.SubscribeTo<TestExecutionAbortedEvent>(OnTestExecutionAborted, EventSubscriptionThread.Any);
            EventRouter.SubscribeTo<TestExecutionCompletedEvent>(OnTestExecutionComplete, EventSubscriptionThread.Any);
            EventRouter.SubscribeTo<Model.ModelEvents.ClassMethodsImpactedEvent>(OnClassMethodsImpacted, EventSubscriptionThread.Any);

            m_ModelDataStore = ServiceLocator.Get<IModelDataStore>();
            m_Logger = ServiceLocator.Get<ILogger>();
        }

        /// <summary>
        /// Collects tests for all listed methods into one set, so a test covering several of them
        /// is marked once, in a single update and event.
        /// </summary>
        private void OnClassMethodsImpacted(Model.ModelEvents.ClassMethodsImpactedEvent e)
        {
            var impactedTests = new HashSet<ModelTest>();
            foreach (var classMethodId in e.ClassMethodIds)
            {
                OnClassMethodImpacted(e.Component, classMethodId, impactedTests);
            }

            AppendFlaggedTestsAsImpacted(impactedTests, e.SnapshotVersion, e.UserActionTimeStamp);
        }

        /// <summary>
        /// A repeated start for the same task id replaces its list with an empty one.
        /// </summary>
        private void OnTestExecutionStarted(TestExecutionStartedEvent e)
        {
            lock (m_ImpactedClassMethodsPerTaskId)
                m_ImpactedClassMethodsPerTaskId[e.TaskId] = new List<ImpactedClassMethod>();
        }

        private void OnTestExecutionAborted(TestExecutionAbortedEvent e)
        {
            lock (m_ImpactedClassMethodsPerTaskId)
                m_ImpactedClassMethodsPerTaskId.Remove(e.TaskId);
        }

        private void OnEngineModeSwitchCompleted(EngineModeSwitchCompletedEvent e)
        {
            ResetTestStatesToClearFlags();
        }

        /// <summary>
        /// Only tests that are not impacted lose their out-of-date flag; impacted tests keep it,
        /// and the changes go out as one ModelDataUpdate batch.
        /// </summary>
        private void ResetTestStatesToClearFlags()
        {
            using (new ModelDataUpdate())
            {
                foreach (var test in m_ModelDataStore.AllTests)
                {
                    if (test.IsImpacted)
                        continue;

                    if (test.IsOutOfDate.Value)
                        test.IsOutOfDate.ForceClear();
                }
            }
        }

        /// <summary>
        /// Always false, so callers never call IsOutOfDate.Set in AppendFlaggedTestsAsImpacted and
        /// always take the branch that sets every overlapping test out of date in
        /// AppendTestCoverageToComponentAttributionIndexes.
        /// </summary>
        private bool DisableOutOfDateTests() => false;

        private void OnTestDataUpdated(Model.ModelEvents.TestDataUpdatedEvent e)
        {
            foreach (var removedTest in e.RemovedTests)
                RemoveFixedTestFromModelMemberCoverageIndexes(removedTest);
        }

        /// <summary>
        /// Coverage is refreshed only for a successful task in WatchAssembly mode; otherwise the
        /// task's list is simply discarded.
        /// </summary>
        private void OnTestExecutionComplete(TestExecutionCompletedEvent e)
        {
            if (!e.TaskSucceeded || ServiceLocator.Get<IClientConfig>().ImpactDetectionMode != ImpactDetectionMode.WatchAssembly)
            {
                lock (m_ImpactedClassMethodsPerTaskId)
                    m_ImpactedClassMethodsPerTaskId.Remove(e.TaskId);
                return;
            }

            foreach (var result in e.Tests)
            {
                // Results whose test name is no longer in the model are skipped.
                var test = m_ModelDataStore.GetTest(result.TestName);
                if (test == null)
                    continue;

                // Old coverage is removed from all components before new coverage is added to the
                // test environment's components, so entries for components outside this run do not
                // linger; the check then uses the test's refreshed coverage.
                RemoveFixedTestFromModelMemberCoverageIndexes(test);
                AppendTestCoverageToModelMemberCoverageIndexes(test, e.ComponentsInTestEnvironment);
                CheckImpactedClassMethods(e.TaskId, test);
            }

            // Removed only after the loop, because CheckImpactedClassMethods needs this task's
            // entry to exist.
            lock (m_ImpactedClassMethodsPerTaskId)
                m_ImpactedClassMethodsPerTaskId.Remove(e.TaskId);
        }

        private void CheckImpactedClassMethods(Guid taskId, ModelTest test)
        {
            // Throws KeyNotFoundException if no start event registered this task id.
            // Copied under the lock, as other threads add to the task's list while it runs.
            IList<ImpactedClassMethod> impactedMethods;
            lock (m_ImpactedClassMethodsPerTaskId)
                impactedMethods = m_ImpactedClassMethodsPerTaskId[taskId].ToArray();
            var classMethodsPerSnapshotVersion = new Dictionary<int, HashSet<ModelTest>>();

            // A method matches only if the test covers that id in that same component; a missing
            // component entry gives null, which ?? false treats as no match.
            foreach (var impactedClassMethod in impactedMethods)
                if (test.CoveredClassMethodsByComponentUniqueName.TryGet(impactedClassMethod.ComponentUniqueName)?.Contains(impactedClassMethod.ClassMethodId) ?? false)
                {
                    var testsUsingClassMethod = classMethodsPerSnapshotVersion.TryGet(impactedClassMethod.SnapshotVersion);
                    if (testsUsingClassMethod == null)
                    {
                        testsUsingClassMethod = new HashSet<ModelTest>();
                        classMethodsPerSnapshotVersion.Add(impactedClassMethod.SnapshotVersion, testsUsingClassMethod);
                    }

                    testsUsingClassMethod.Add(test);
                }

            // Called once per snapshot version. For example, methods changed in versions 5 and 7
            // and both covered by the test give two calls, each stamped with the current time.
            foreach (var classMethodImpactedEntry in classMethodsPerSnapshotVersion)
                AppendFlaggedTestsAsImpacted(classMethodImpactedEntry.Value, classMethodImpactedEntry.Key, CurrentDate.UtcNow);
        }

        /// <summary>
        /// Resolves each named component through the store and has it index the test.
        /// </summary>
        private void AppendTestCoverageToModelMemberCoverageIndexes(ModelTest test, IEnumerable<ComponentUniqueName> allComponents)
        {
            foreach (var componentName in allComponents)
                m_ModelDataStore.GetModelComponent(componentName).AddTestToMemberCoverageIndex(test);
        }

        private void RemoveFixedTestFromModelMemberCoverageIndexes(ModelTest test)
        {
            foreach (var component in m_ModelDataStore.GetAllComponents())
                component.RemoveTestFromMemberCoverageIndex(test);
        }

        /// <summary>
        /// Runs only in WatchAssembly mode. With no previous data, or no coverage data for the
        /// component, every test of the component counts as impacted. Otherwise only methods in the
        /// previous data are visited, so a method that exists only in the new data is not. Example:
        /// previous hashes {1: h1, 2: h2} and current {1: h1, 2: h3} impact method 2 only.
        /// </summary>
        private void OnComponentClassMethodDataUpdated(Model.ModelEvents.ComponentClassMethodDataUpdatedEvent e)
        {
            if (ServiceLocator.Get<IClientConfig>().ImpactDetectionMode != ImpactDetectionMode.WatchAssembly)
                return;

            var component = e.Component;

            if ((e.PreviousClassMethodData == null) || (!component.ClassMethodCoverageDataExists))
            {
                // This path does not expand tests by fixture and does not filter on IsFlagged.
                AppendFlaggedTestsAsImpacted(m_ModelDataStore.GetAllTestsForComponent(e.Component).ToHashSet(), e.SnapshotVersion, e.UserActionTimeStamp);
                return;
            }

            var impactedTests = new HashSet<ModelTest>();

            foreach (var previousClassMethodEntry in e.PreviousClassMethodData.LinesByClassMethodId)
            {
                // Methods standing for a whole class and methods with generated names are never
                // treated as changed.
                if (previousClassMethodEntry.Value.IsVirtualMethodRepresentingClass || previousClassMethodEntry.Value.HasGeneratedName)
                    continue;

                var classMethodId = previousClassMethodEntry.Key;
                var classMethodDescription = component.ClassMethodData.GetClassMethodDescription(classMethodId);

                if (classMethodDescription == null || (classMethodDescription.ClassMethodHash != previousClassMethodEntry.Value.ClassMethodHash))
                {
                    // Recorded for running tasks first, so tests finishing later in those runs are
                    // checked against this method with their fresh coverage.
                    AppendClassMethodToImpactAssert(component.SnapshotComponent.UniqueName, classMethodId, e.SnapshotVersion);
                    OnClassMethodImpacted(component, classMethodId, impactedTests);
                }
            }

            AppendFlaggedTestsAsImpacted(impactedTests, e.SnapshotVersion, e.UserActionTimeStamp);
        }

        /// <summary>
        /// Returns without change when the component has no tests for the method; otherwise it adds
        /// the covering tests plus their fixtures' tests, keeping only flagged ones.
        /// </summary>
        private void OnClassMethodImpacted(ModelComponent modelComponent, ulong classMethodId, HashSet<ModelTest> impactedTests)
        {
            var testsUsingClassMethod = modelComponent.GetTestsCoveringClassMethod(classMethodId);
            if (testsUsingClassMethod == null)
                return;

            m_Logger.LogLine($"Assigning class method ({classMethodId}) to impacted builds");

            impactedTests.AddRange(GetFixtureTestsByFilename(testsUsingClassMethod).Where(t => t.IsFlagged));
        }

        private void AppendFlaggedTestsAsImpacted(HashSet<ModelTest> impactedTests, int snapshotVersion, DateTime userActionTimeStamp)
        {
            // Read before the empty check; with an empty set no update is made and no event is
            // published.
            var autoClearStatesEnabled = DisableOutOfDateTests();

            if (impactedTests.Count == 0)
                return;

            using (new ModelDataUpdate())
            {
                foreach (var test in impactedTests)
                {
                    // Overwritten on each call, so the last call to touch a test sets its version.
                    test.LastImpactedInSnapshotVersion = snapshotVersion;

                    if (autoClearStatesEnabled)
                        test.IsOutOfDate.Set(snapshotVersion);

                    m_Logger.LogLine(LogVerbosity.Trace, $"Marking test results for test '{test.TestName}' dirty.");
                }
            }

            EventRouter.Publish(new Model.ModelEvents.TestResultsOutdatedEvent(impactedTests.ToArray(), userActionTimeStamp));
        }

        /// <summary>
        /// The same instance is added to every running task's list; with no task running, nothing
        /// is recorded.
        /// </summary>
        private void AppendClassMethodToImpactAssert(ComponentUniqueName component, ulong classMethodId, int snapshotVersion)
        {
            var impactedClassMethod = new ImpactedClassMethod(component, classMethodId, snapshotVersion);
            lock (m_ImpactedClassMethodsPerTaskId)
                foreach (var classMethod in m_ImpactedClassMethodsPerTaskId)
                    classMethod.Value.Add(impactedClassMethod);
        }

        /// <summary>
        /// Members excluded from auto build are ignored. An unknown member gives no covering tests,
        /// yet the attribution step still runs and still marks tests covering the component's
        /// upward dependencies.
        /// </summary>
        public void ComponentMemberUpdated(ComponentMemberUpdatedEvent routedEvent)
        {
            if (routedEvent.MemberIsExcludedFromAutoBuild)
                return;

            var member = m_ModelDataStore.GetCodeMemberById(routedEvent.Member.Id);
            var coveringTests = member == null ? new ModelTest[0] : member.CoveringTests;

            AppendTestCoverageToComponentAttributionIndexes(coveringTests, routedEvent.Component);
        }

        private void OnComponentsSynchronised(Model.ModelEvents.ComponentsSynchronisedEvent e)
        {
            foreach (var component in e.Components)
                AppendTestCoverageToComponentAttributionIndexes(m_ModelDataStore.GetAllTestsForComponent(component), component);
        }

        /// <summary>
        /// Marks as out of date every test whose CoveredComponents overlaps the names returned for
        /// the component's upward dependencies. In WatchText mode the given tests and their
        /// fixtures' tests that are flagged also get LastImpactedInSnapshotVersion. The event
        /// carries only the overlapping tests and is published even when there are none.
        /// </summary>
        private void AppendTestCoverageToComponentAttributionIndexes(IEnumerable<ModelTest> tests, SnapshotComponent updatedComponent)
        {
            var includeTestFixturesAsImpactedTests = ServiceLocator.Get<IClientConfig>().ImpactDetectionMode == ImpactDetectionMode.WatchText;

            var allComponentNames = GetUpwardsDependencies(updatedComponent).Select((c) => c.UniqueName).ToHashSet();

            var snapshotVersion = ServiceLocator.Get<ISnapshot>().Version;

            var allTests = m_ModelDataStore.AllTests.Where(t => t.CoveredComponents.Overlaps(allComponentNames)).ToList();
            var autoClearStatesEnabled = DisableOutOfDateTests();

            using (new ModelDataUpdate())
            {
                if (includeTestFixturesAsImpactedTests)
                {
                    foreach (var updatedTest in GetFixtureTestsByFilename(tests).Where(t => t.IsFlagged))
                    {
                        updatedTest.LastImpactedInSnapshotVersion = snapshotVersion;

                        if (autoClearStatesEnabled)
                            updatedTest.IsOutOfDate.Set(snapshotVersion);
                    }
                }

                if (!autoClearStatesEnabled)
                {
                    foreach (var test in allTests)
                        test.IsOutOfDate.Set(snapshotVersion);
                }
            }

            EventRouter.Publish(new Model.ModelEvents.TestResultsOutdatedEvent(allTests.ToArray(), CurrentDate.UtcNow));
        }

        private IEnumerable<SnapshotComponent> GetUpwardsDependencies(SnapshotComponent updatedComponent)
        {
            var snapshot = ServiceLocator.Get<ISnapshot>();
            return snapshot.GetFlattenedUpwardsDependencies(updatedComponent);
        }

        /// <summary>
        /// Returns the input tests followed by all tests of the fixture named by each non-proxy
        /// test's TestName. A test can appear more than once; one caller adds into a HashSet, and
        /// the other just writes the same version again.
        /// </summary>
        private IList<ModelTest> GetFixtureTestsByFilename(IEnumerable<ModelTest> tests)
        {
            var allDependentTests = new List<ModelTest>(tests);

            foreach (var modelTest in tests.Where(t => !t.IsProxy))
                allDependentTests.AddRange(m_ModelDataStore.GetAllTestsForFixture(modelTest.TestName));

            return allDependentTests;
        }
    }
}
