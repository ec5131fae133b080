/*
 * Decides which of a component's tests are ignored by matching test names against the
 * per-component IgnoredTests selectors in client settings, and keeps the IsIgnored flags in the
 * model data store in line with them. Reflagging clears every test's flag for a component. It then
 * sets the flag on matching tests and on fixture tests whose tests are all ignored, and removes
 * coverage for newly ignored tests. Finally it publishes one pair of update events for all tests
 * whose flag changed across the components processed.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Model
{
    public class IgnoredTestIdentifier : IIgnoredTestIdentifier
    {
        private IModelDataStore _dataStore;

        public IgnoredTestIdentifier()
        {
            _dataStore = ServiceLocator.Get<IModelDataStore>();
        }

        public IList<TestName> GetIgnoredTestsForComponent(SnapshotComponent component)
        {
            var result = new List<TestName>();

            var tests = _dataStore.GetAllTestsForComponent(component);
            
            foreach (var test in tests)
            {
                var testName = test.TestName;

                // The settings are read for each test. A test counts as ignored when any selector
                // for its component matches its name.
                if (ServiceLocator.Get<ClientSettings>().IgnoredTests.Get(component.UniqueName).Any(selector => selector.IsMatch(testName)))
                    result.Add(testName);
            }
            return result;
        }

        public IEnumerable<TestName> RemoveIgnoredTestIds(ComponentUniqueName componentUniqueName, IEnumerable<TestName> testIds)
        {
            var ignoredTests = ServiceLocator.Get<ClientSettings>().IgnoredTests.Get(componentUniqueName);
            // With no selectors, the input sequence is returned as it is, without being
            // enumerated.
            if (ignoredTests.Length == 0)
                return testIds;

            var filteredOutput = testIds.ToList();
            for (var i = 0; i < filteredOutput.Count; i++)
            {
                if (ignoredTests.Any(selector =>selector.IsMatch(filteredOutput[i])))
                {
                    // The post-decrement keeps i on the same slot after a removal, so the element
                    // that shifted into it is also checked.
                    filteredOutput.RemoveAt(i--);
                }
            }

            return filteredOutput;
        }

        public void ReflagIgnoredTestsForComponent(SnapshotComponent component)
        {
            var changedTests = new List<ModelTest>();

            reflagIgnoredTestsForComponentReturningChangedTests(component, changedTests);

            broadcastTestUpdateEvents(changedTests);
        }

        private void reflagIgnoredTestsForComponentReturningChangedTests(SnapshotComponent component, IList<ModelTest> changedTests)
        {
            var componentTests = _dataStore.GetAllTestsForComponent(component);

            // Flags are captured before they are cleared, so changes can be detected afterwards.
            var alreadyIgnoredTestIds = componentTests.Where(t => t.IsIgnored).Select(t => t.TestName).ToHashSet();
            // Tests are compared by TestName, so a test reached both by a selector match and as a
            // fixture is added only once.
            var newlyIgnoredTests = new HashSet<ModelTest>(new LambdaEqualityComparer<ModelTest>(t => t.TestName));

            // Resetting every flag first means that tests no longer matched by any selector end up
            // not ignored.
            componentTests.Do(x => x.IsIgnored = false);
            var ignoredTestIds = GetIgnoredTestsForComponent(component);
            foreach (var ignoredTestId in ignoredTestIds)
            {
                var ignoredTest = _dataStore.GetTest(ignoredTestId);
                ignoredTest.IsIgnored = true;
                if (!alreadyIgnoredTestIds.Contains(ignoredTestId))
                    newlyIgnoredTests.Add(ignoredTest);
            }

            // Fixture tests are judged after the selector pass, so a fixture becomes ignored when
            // all its tests are. A fixture with no tests also qualifies, because All returns true
            // on an empty sequence.
            foreach (var fixtureTestName in _dataStore.GetAllTestsForComponent(component).Select(t => t.TestName).Where(t => t.IsFixtureTest))
            {
                if (_dataStore.GetAllTestsForFixture(fixtureTestName).All(t => t.IsIgnored))
                {
                    var fixtureTest = _dataStore.GetTest(fixtureTestName);
                    fixtureTest.IsIgnored = true;
                    if (!alreadyIgnoredTestIds.Contains(fixtureTestName))
                        newlyIgnoredTests.Add(fixtureTest);
                }
            }

            // Only newly ignored tests lose their coverage, and tests that were already ignored
            // are left as they are.
            removeCodeCoverageForTests(newlyIgnoredTests);

            // Worked example: a test ignored before and still matched is not reported, and a newly
            // matched test is reported. A test that was ignored before but is no longer matched is
            // also reported, as now un-ignored.
            foreach (var test in componentTests)
            {
                if (test.IsIgnored)
                {
                    if (newlyIgnoredTests.Contains(test))
                        changedTests.Add(test);
                }
                else
                {
                    if (alreadyIgnoredTestIds.Contains(test.TestName))
                        changedTests.Add(test);
                }
            }
        }

        private void removeCodeCoverageForTests(HashSet<ModelTest> newlyIgnoredTests)
        {
            foreach (var test in newlyIgnoredTests)
            {
                ServiceLocator.Get<IModelDataStore>().CoverageDatabase.RemoveTestFromLineAndExceptionIndexes(test);
            }
        }

        public void ReflagIgnoredTests()
        {
            var snapshot = ServiceLocator.Get<ISnapshot>();

            var changedTests = new List<ModelTest>();

            foreach (var component in snapshot.SnapshotComponents)
            {
                reflagIgnoredTestsForComponentReturningChangedTests(component, changedTests);
            }

            broadcastTestUpdateEvents(changedTests);
        }

        private static void broadcastTestUpdateEvents(List<ModelTest> changedTests)
        {
            if (changedTests.Count == 0)
                return;

            var changedTestsSet = changedTests.ToHashSet();
            EventRouter.Publish(new TestDataUpdatedEvent(changedTestsSet, null, null));
            EventRouter.Publish(new TestResultsOutdatedEvent(changedTestsSet, CurrentDate.UtcNow));
        }
    }
}
