/*
 * Keeps test impact status in step with code changes by reacting to routed events that its
 * constructor subscribes to. Each change path collects the affected tests, always adding the other
 * tests of any fixture test among them. It stamps each test with the snapshot version it was
 * impacted in, optionally marks it out of date, and publishes TestResultsOutdatedEvent. After a
 * test run, it rebuilds that test's reverse coverage indexes. IL changes are also recorded in a
 * tracker, so tests that were running while the change came in get impacted again once their task
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.ImpactDetection
{
    public class ImpactDetector
    {
        private IModelDataStore _modelDataStore;

        /// <summary>
        /// Holds methods and classes impacted during test runs; written by
        /// ComponentClassMethodDataUpdated and read back by TestExecutionCompleted.
        /// </summary>
        private ExecutingTestImpactTracker _executingTestImpactTracker;

        public ImpactDetector()
        {
            EventRouter.SubscribeTo<ComponentDataUpdatedEvent>(ComponentDataUpdated);
            EventRouter.SubscribeTo<ComponentMemberUpdatedEvent>(ComponentMemberUpdated);
            EventRouter.SubscribeTo<ComponentClassMethodDataUpdatedEvent>(ComponentClassMethodDataUpdated);
            EventRouter.SubscribeTo<AlignOutOfDateStatusWithImpactStatusChangedEvent>(AlignOutOfDateStatusWithImpactStatusChanged);
            EventRouter.SubscribeTo<TestExecutionCompletedEvent>(TestExecutionCompleted);
            EventRouter.SubscribeTo<ClassMethodsImpactedEvent>(ClassMethodsImpacted);

            _modelDataStore = ServiceLocator.Get<IModelDataStore>();
            _executingTestImpactTracker = new ExecutingTestImpactTracker();
        }

        /// <summary>
        /// Collects tests covering every listed method into one set, so a test covering several
        /// methods is marked once with the event's snapshot version.
        /// </summary>
        private void ClassMethodsImpacted(ClassMethodsImpactedEvent e)
        {
            var allImpactedTests = new HashSet<ModelTest>();

            foreach (var impactedClassMethodId in e.ClassMethodIds)
                identifyImpactedTestsFromImpactedMethod(e.Component, impactedClassMethodId, allImpactedTests);

            markTestsAsImpacted(allImpactedTests, e.SnapshotVersion, e.UserActionTimeStamp);
        }

        private void AlignOutOfDateStatusWithImpactStatusChanged(AlignOutOfDateStatusWithImpactStatusChangedEvent e)
        {
            // Only acts while the setting is on; it then clears the out-of-date flag of each test
            // that is not impacted by forecast.
            if (!AlignOutOfDateTestStatusWithImpactStatus)
                return;

            markAllNonImpactedTestsAsCurrent();
        }

        private void markAllNonImpactedTestsAsCurrent()
        {
            using (new ModelDataUpdate())
                foreach (var test in _modelDataStore.AllTests)
                    if (!test.IsImpactedByForecast && test.IsOutOfDate.Value)
                        test.IsOutOfDate.ForceClear();
        }

        /// <summary>
        /// Read from settings on each access, so callers get the value current at that moment.
        /// </summary>
        private bool AlignOutOfDateTestStatusWithImpactStatus => ServiceLocator.Get<ClientSettings>().AlignOutOfDateStatusWithImpactStatus.Get();

        private void TestExecutionCompleted(TestExecutionCompletedEvent e)
        {
            foreach (var executedTest in e.Tests)
            {
                var modelTest = _modelDataStore.GetTest(executedTest.TestName);
                // Unknown or ignored tests are skipped entirely, including their coverage indexes.
                if (modelTest == null || modelTest.IsIgnored)
                    continue;

                // Coverage from this run replaces earlier coverage: the test is removed from every
                // component's reverse index, then added to those of the components in the test
                // environment.
                clearExistingReverseIndexesForTest(modelTest);
                addTestToReverseCoverageIndexes(modelTest, e.ComponentsInTestEnvironment);

                var highestSnapShotTestWasImpactedIn = _executingTestImpactTracker.GetHighestSnapshotVersionTestWasImpactedInWhileItWasRunning(e.TaskId, modelTest);

                // A null result means nothing further is done for this test.
                if (highestSnapShotTestWasImpactedIn == null)
                    continue;

                // A fixture test impacts every test of its fixture, otherwise only itself; the
                // time stamp is the current time rather than a user action time.
                if (modelTest.TestName.IsFixtureTest)
                    markTestsAsImpacted(_modelDataStore.GetAllTestsForFixture(modelTest.TestName).ToHashSet(), highestSnapShotTestWasImpactedIn.Value, CurrentDate.UtcNow);
                else
                    markTestsAsImpacted(new HashSet<ModelTest> { modelTest }, highestSnapShotTestWasImpactedIn.Value, CurrentDate.UtcNow);
            }
        }

        private void addTestToReverseCoverageIndexes(ModelTest modelTest, IEnumerable<ComponentUniqueName> componentsInTestEnvironment)
        {
            foreach (var component in componentsInTestEnvironment)
                _modelDataStore.GetModelComponent(component).AddTestToReverseCoverageIndexes(modelTest);
        }

        private void clearExistingReverseIndexesForTest(ModelTest modelTest)
        {
            foreach (var component in _modelDataStore.GetAllComponents())
                component.RemoveTestFromReverseCoverageIndex(modelTest);
        }

        private void ComponentClassMethodDataUpdated(ComponentClassMethodDataUpdatedEvent e)
        {
            // Only runs in CompareIL mode.
            if (ServiceLocator.Get<ClientSettings>().ImpactDetectionMode.Get() != ImpactDetectionMode.CompareIL)
                return;

            var modelComponent = e.Component;

            // With no earlier data or no coverage data to compare against, every test of the
            // component counts as impacted.
            if (e.PreviousClassMethodData == null || !modelComponent.ClassMethodCoverageDataExists)
            {
                markTestsAsImpacted(_modelDataStore.GetAllTestsForComponent(e.Component).ToHashSet(), e.SnapshotVersion, e.UserActionTimeStamp);
                return;
            }

            var allImpactedTests = new HashSet<ModelTest>();
            var polymorphicClassIds = new HashSet<ulong>();

            // First pass over the old descriptions: it notes the ids that were polymorphic, skips
            // entries that represent a class through a virtual method, and treats a method as
            // impacted when it is missing from the new data or its hash changed.
            foreach (var previousMethodData in e.PreviousClassMethodData.DescriptionsByClassMethodId)
            {
                if (previousMethodData.Value.IsPolymorphic)
                    polymorphicClassIds.Add(previousMethodData.Key);

                if (previousMethodData.Value.IsVirtualMethodRepresentingClass)
                    continue;

                var methodId = previousMethodData.Key;

                var classMethodDescription = modelComponent.ClassMethodData.GetClassMethodDescriptionUsingMethodId(methodId);
                if (classMethodDescription != null && classMethodDescription.ClassMethodHash == previousMethodData.Value.ClassMethodHash)
                    continue;

                // Also stored in the tracker, so that tests already running under this change are
                // re-impacted when they complete.
                _executingTestImpactTracker.StoreImpactedMethodForFutureCheckingAgainstExecutingTests(modelComponent.SnapshotComponent.UniqueName, methodId, e.SnapshotVersion);

                identifyImpactedTestsFromImpactedMethod(modelComponent, methodId, allImpactedTests);
            }

            // Second pass: a polymorphic entry in the new data whose id was not polymorphic
            // before, or did not exist, impacts every test covering its declaring class.
            foreach (var currentMethodData in modelComponent.ClassMethodData.DescriptionsByClassMethodId)
            {
                if (!currentMethodData.Value.IsPolymorphic)
                    continue;

                if (polymorphicClassIds.Contains(currentMethodData.Key))
                    continue;

                _executingTestImpactTracker.StoreImpactedClassForFutureCheckingAgainstExecutingTests(modelComponent.SnapshotComponent.UniqueName, currentMethodData.Value.DeclaringClassId, e.SnapshotVersion);

                identifyImpactedTestsFromImpactedClass(modelComponent, currentMethodData.Value.DeclaringClassId, allImpactedTests);
            }

            markTestsAsImpacted(allImpactedTests, e.SnapshotVersion, e.UserActionTimeStamp);
        }

        /// <summary>
        /// Returns early when the component has no coverage for the class; otherwise adds the
        /// covering tests and fixture children, leaving out ignored and removed ones.
        /// </summary>
        private void identifyImpactedTestsFromImpactedClass(ModelComponent component, ulong impactedClassId, HashSet<ModelTest> impactedTests)
        {
            var testsCoveringClass = component.GetTestsCoveringClass(impactedClassId);
            if (testsCoveringClass == null)
                return;

            Logger.LogLine("Class " + impactedClassId + " has been impacted");

            impactedTests.AddRange(getChildrenWithFixtures(testsCoveringClass).Where(t => !t.IsIgnored && !t.IsRemoved));
        }

        /// <summary>
        /// Same rules as for a class, but it looks up coverage by class-method id.
        /// </summary>
        private void identifyImpactedTestsFromImpactedMethod(ModelComponent component, ulong impactedMethodId, HashSet<ModelTest> impactedTests)
        {
            var testsCoveringMethod = component.GetTestsCoveringClassMethod(impactedMethodId);
            if (testsCoveringMethod == null)
                return;

            Logger.LogLine("Method " + impactedMethodId + " has been impacted");

            impactedTests.AddRange(getChildrenWithFixtures(testsCoveringMethod).Where(t => !t.IsIgnored && !t.IsRemoved));
        }

        /// <summary>
        /// An empty set returns before anything is changed or published. Each test gets the given
        /// snapshot version, and it is set out of date only when alignment is on.
        /// </summary>
        private void markTestsAsImpacted(HashSet<ModelTest> tests, int snapshotVersion, DateTime userActionTimeStamp)
        {
            var shouldAlignOutOfDateStatusWithImpactStatus = AlignOutOfDateTestStatusWithImpactStatus;

            if (tests.Count == 0)
                return;

            using (new ModelDataUpdate())
                foreach (var test in tests)
                {
                    test.LastImpactedInSnapshotVersion = snapshotVersion;

                    if (shouldAlignOutOfDateStatusWithImpactStatus)
                        test.IsOutOfDate.Set(snapshotVersion);

                    Logger.LogLine(LogVerbosity.Detailed, "Test " + test.TestName + " in component " + test.SnapshotComponent?.DteName);
                }

            EventRouter.Publish(new TestResultsOutdatedEvent(tests.ToHashSet(), userActionTimeStamp));
        }

        /// <summary>
        /// Excluded members do nothing. Code members take their covering tests from the coverage
        /// database; any other member counts as content, uses TestsUsingThisMember (an empty list
        /// when that is null), and forces impact stamping.
        /// </summary>
        public void ComponentMemberUpdated(ComponentMemberUpdatedEvent routedEvent)
        {
            if (routedEvent.MemberIsExcludedFromAutoBuild)
                return;

            // The empty default still lets touchCoveringTests run, so dependent tests are handled
            // even when the member is unknown.
            IEnumerable<ModelTest> coveringTests = new ModelTest[0];
            var isContentChange = false;

            if (routedEvent.Member is CodeMember)
            {
                var modelCodeMember = _modelDataStore.GetCodeMemberById(routedEvent.Member.Id);
                if (modelCodeMember != null)
                    coveringTests = _modelDataStore.CoverageDatabase.GetTestsCoveringCodeMember(modelCodeMember);
            }
            else
            {
                var modelContentMember = _modelDataStore.GetContentMemberById(routedEvent.Member.Id);
                if (modelContentMember != null)
                    coveringTests = modelContentMember.TestsUsingThisMember ?? coveringTests;

                isContentChange = true;
            }

            touchCoveringTests(coveringTests, routedEvent.Component, isContentChange);
        }

        private void ComponentDataUpdated(ComponentDataUpdatedEvent e)
        {
            foreach (var component in e.NewComponents)
            {
                // Each new component passes all of its tests as a non-content change.
                touchCoveringTests(_modelDataStore.GetAllTestsForComponent(component), component.SnapshotComponent, false);
            }
        }

        /// <summary>
        /// Covering tests are stamped as impacted only in WatchText mode or for content changes.
        /// Separately, when alignment is off, every non-ignored test in the dependent components is
        /// set out of date. The published event always holds the dependent tests, not the covering
        /// ones, and is sent even when it is empty.
        /// </summary>
        private void touchCoveringTests(IEnumerable<ModelTest> coveringTests, SnapshotComponent component, bool isContentChange)
        {
            var isTextWatchingEnabled = (ServiceLocator.Get<ClientSettings>()).ImpactDetectionMode.Get() == ImpactDetectionMode.WatchText;
            var appliesToAllTests = isTextWatchingEnabled || isContentChange;

            var dependentComponentNames = getDependentComponents(component).Select(x => x.UniqueName).ToHashSet();
            // Uses the current snapshot's version, unlike markTestsAsImpacted, which takes the
            // version from the event.
            var snapshotVersion = ServiceLocator.Get<ISnapshot>().Version;

            var allDependentTests = _modelDataStore.AllTests.Where(t => !t.IsIgnored && dependentComponentNames.Contains(t.SnapshotComponent.UniqueName)).ToList();
            var shouldAlignOutOfDateStatusWithImpactStatus = AlignOutOfDateTestStatusWithImpactStatus;

            using (new ModelDataUpdate())
            {
                if (appliesToAllTests)
                    foreach (var test in getChildrenWithFixtures(coveringTests).Where(t => !t.IsIgnored))
                    {
                        test.LastImpactedInSnapshotVersion = snapshotVersion;

                        if (shouldAlignOutOfDateStatusWithImpactStatus)
                            test.IsOutOfDate.Set(snapshotVersion);
                    }

                if (!shouldAlignOutOfDateStatusWithImpactStatus)
                    foreach (var dependentTest in allDependentTests)
                        dependentTest.IsOutOfDate.Set(snapshotVersion);
            }

            EventRouter.Publish(new TestResultsOutdatedEvent(allDependentTests.ToHashSet(), CurrentDate.UtcNow));
        }

        private IEnumerable<SnapshotComponent> getDependentComponents(SnapshotComponent component)
        {
            return ServiceLocator.Get<ISnapshot>().GetFlattenedUpwardsDependencies(component);
        }

        /// <summary>
        /// Returns the input tests plus every test of each fixture test among them, so a test can
        /// appear twice; callers that add into a HashSet drop the duplicates.
        /// </summary>
        private IList<ModelTest> getChildrenWithFixtures(IEnumerable<ModelTest> coveringTests)
        {
            var testResultList = new List<ModelTest>(coveringTests);

            foreach (var fixtureTest in coveringTests.Where(t => t.TestName.IsFixtureTest))
                testResultList.AddRange(_modelDataStore.GetAllTestsForFixture(fixtureTest.TestName));

            return testResultList;
        }
    }
}
