/*
 * Keeps the client's in-memory index of tests, fixtures, components and code members, with every
 * lookup and change guarded by one shared lock object. Tests are keyed by name, and a second map
 * groups member test names under their fixture name. When a component is added, its code members
 * are indexed both by id and by file path. Adding or removing a test reports the change through
 * UIDataUpdate, while Clear empties every map and publishes a test-data-updated event. Callers can
 * hold the same lock across several calls through AcquireLock; because Monitor is reentrant, the
 * methods' own lock statements still succeed on that thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    /// <summary>
    /// The data presented to the UI is continually updated as tests and their related items may be renamed, moved and re-attributed. This class is the central
    /// repository of the most up to date information about code and test items.
    /// </summary>
    public partial class UIDataStore : IUIDataStore
    {
        /// <summary>
        /// Single monitor used by every lock statement here and by AcquiredLock.
        /// </summary>
        private readonly object syncLock = new object();
        private readonly IDictionary<TestName, UITest> testHashtable = new Dictionary<TestName, UITest>();
        /// <summary>
        /// Maps a fixture name to the names of its non-fixture tests; the fixture's own test, when
        /// stored, appears only in testHashtable.
        /// </summary>
        private readonly IDictionary<TestName, DistinctLinkedList<TestName>> fixtureHashtable = new Dictionary<TestName, DistinctLinkedList<TestName>>();
        private readonly IDictionary<ComponentUniqueName, UIComponent> componentHashtable = new Dictionary<ComponentUniqueName, UIComponent>();
        private readonly IDictionary<MemberId, UICodeMember> codeMemberIdHashtable = new Dictionary<MemberId, UICodeMember>();
        /// <summary>
        /// Second index over the same UICodeMember objects as codeMemberIdHashtable, grouped by
        /// source file; AddComponent and RemoveComponent fill and empty both together.
        /// </summary>
        private readonly DistinctListDictionary<FilePath, UICodeMember> codeMemberFilePathHashtable = new DistinctListDictionary<FilePath, UICodeMember>();

        public UIDataStore()
        {
            // Subscribed once per instance: a system-disabled event drops all stored data through
            // Clear.
            EventRouter.SubscribeTo<SystemDisabledEvent>(e => Clear());
        }

        public IDisposable AcquireLock()
        {
            // The AcquiredLock constructor enters the monitor, so the caller blocks here until the
            // lock is free; Monitor.Exit requires the returned handle to be disposed on the same
            // thread.
            activeLock = new AcquiredLock(this, syncLock);
            return activeLock;
        }

        public void AddTest(UITest test)
        {
            lock (syncLock)
            {
                // Dictionary.Add throws on a name that is already stored, so a test must be
                // removed before it is added again; LoadTestData checks ContainsKey first and
                // never reaches this case.
                testHashtable.Add(test.TestName, test);

                // Only member tests are grouped; a fixture test is never listed under any fixture.
                if (!test.TestName.IsFixtureTest)
                {
                    DistinctLinkedList<TestName> fixtureTests;
                    if (!fixtureHashtable.TryGetValue(test.TestName.TestFixtureName, out fixtureTests))
                        fixtureHashtable[test.TestName.TestFixtureName] = fixtureTests = new DistinctLinkedList<TestName>();
                    fixtureTests.AddOrReplace(test.TestName);
                }

                // The notification is raised while the lock is still held.
                UIDataUpdate.RegisterTestAdded(test);
            }
        }

        public void RemoveTest(TestName test)
        {
            lock (syncLock)
            {
                DistinctLinkedList<TestName> list;
                // The name is removed from its fixture list even when no test is stored under it;
                // the list itself is kept, even once it is empty.
                if (!test.IsFixtureTest && fixtureHashtable.TryGetValue(test.TestFixtureName, out list))
                    list.RemoveWhere(all => all.Equals(test));

                var dataTest = testHashtable.TryGet(test);
                // RegisterTestRemoved fires only for a test that was actually stored, so removing
                // an unknown name changes nothing but the fixture list.
                if (dataTest != null)
                {
                    testHashtable.Remove(test);
                    UIDataUpdate.RegisterTestRemoved(dataTest);
                }
            }
        }

        public void Clear()
        {
            // Each test's trace output is disposed before the maps are emptied, while the tests
            // can still be reached through testHashtable.
            foreach (var uiTest in testHashtable.Values)
            {
                if (uiTest.ExecutionOutput != null)
                    uiTest.ExecutionOutput.TraceOutput.Dispose();
            }

            lock (syncLock)
            {
                testHashtable.Clear();
                fixtureHashtable.Clear();
                componentHashtable.Clear();
                codeMemberFilePathHashtable.Clear();
                codeMemberIdHashtable.Clear();
            }

            // testHashtable has just been cleared, so the event carries an empty array.
            EventRouter.Publish(new ModelEvents.TestDataUpdatedEvent(null, null, testHashtable.Values.ToArray()));
        }

        public bool CheckTestHasBeenRun(TestName testName)
        {
            lock (syncLock)
            {
                UITest uiTest;
                // An unknown name reports false instead of throwing.
                if (testHashtable.TryGetValue(testName, out uiTest))
                    return uiTest.HasRun;

                return false;
            }
        }

        public bool CheckTestIsPinned(TestName testName)
        {
            lock (syncLock)
                return GetTest(testName).IsPinned;
        }

        public bool CheckTestFixtureIsAtomic(TestName testName)
        {
            lock (syncLock)
                return GetTest(testName).DiscoveryData.FixtureIsAtomic;
        }

        public UITest[] ResolveTestsWithCloning(IList<TestName> testsToResolve)
        {
            lock (syncLock)
            {
                // Names with no stored test are dropped, so the result can be shorter than the
                // input; the results come from Clone() rather than being the stored instances.
                return testsToResolve.Select(_ => testHashtable.TryGet(_))
                    .Where(_ => _ != null)
                    .Select(_ => _.Clone())
                    .ToArray();
            }
        }

        /// <summary>
        /// Turns one UI object into the tests it stands for by checking its type in turn: TestName,
        /// UITest, UIComponent, SnapshotComponent, then ComponentUniqueName. Any other object
        /// yields an empty array. The method reads fixtureHashtable without locking; GetTest and
        /// GetAllTestsForComponent each lock on their own.
        /// </summary>
        private IEnumerable<UITest> ResolveTestsFromObject(object e, bool includeFixtures, bool resolveExplicitTests)
        {
            var itemTestName = e as TestName;
            if (itemTestName != null)
            {
                DistinctLinkedList<TestName> fixtureMembers;
                // A name that matches a fixture key expands to the fixture's member tests. If
                // includeFixtures is set, the fixture test itself is added first.
                if (fixtureHashtable.TryGetValue(itemTestName, out fixtureMembers))
                {
                    var fixtureTests = new List<UITest>();
                    if (includeFixtures && GetTest(itemTestName) != null)
                        fixtureTests.Add(GetTest(itemTestName));
                    foreach (var fixtureMember in fixtureMembers.AsEnumerable())
                    {
                        var uiTest = GetTest(fixtureMember);
                        // Explicit member tests are skipped unless resolveExplicitTests is set. A
                        // test without discovery data is always kept, and the fixture test added
                        // above is not filtered.
                        if (uiTest.DiscoveryData != null && uiTest.DiscoveryData.IsExplicit && !resolveExplicitTests)
                            continue;

                        fixtureTests.Add(uiTest);
                    }

                    return fixtureTests;
                }

                // A TestName that is not a fixture key resolves to its single test; if none is
                // stored, control continues to the remaining type checks.
                var test = GetTest(itemTestName);
                if (test != null)
                    return new[] {test};
            }

            var itemTest = e as UITest;
            if (itemTest != null)
                return new[] {itemTest};

            var itemComponent = e as UIComponent;
            if (itemComponent != null)
                return GetAllTestsForComponent(itemComponent);

            var itemSnapshotComponent = e as SnapshotComponent;
            if (itemSnapshotComponent != null)
                return GetAllTestsForComponent(itemSnapshotComponent);

            var itemComponentUniqueName = e as ComponentUniqueName;
            if (itemComponentUniqueName != null)
                return GetAllTestsForComponent(itemComponentUniqueName);

            return new UITest[0];
        }

        public IList<UITest> ResolveFlattenedTestsFromObjects(IList<object> objects, bool includeFixtures, bool resolveExplicitTests)
        {
            // Results are joined in input order and duplicates are not removed. For example,
            // selecting both a fixture and one of its tests yields that test twice.
            return objects.SelectMany(e => ResolveTestsFromObject(e, includeFixtures, resolveExplicitTests)).ToList();
        }

        public ICollection<UITest> AllTests
        {
            // Returns the dictionary's live value collection without taking the lock.
            get { return testHashtable.Values; }
        }

        public IList<UITest> GetAllTestsForFixture(TestName testFixtureName)
        {
            lock (syncLock)
            {
                var tests = fixtureHashtable.TryGet(testFixtureName);
                if (tests == null)
                    return new UITest[] { };
                // The result order follows the fixture's list.
                return tests.Select(e => testHashtable[e]).ToList();
            }
        }

        public IList<UITest> GetAllTestsForComponent(UIComponent component)
        {
            lock (syncLock)
                return testHashtable.Values.Where(e => e.UIComponent == component).ToList();
        }

        public IList<UITest> GetAllTestsForComponent(SnapshotComponent component)
        {
            // Matches on the snapshot component behind each test's UIComponent.
            lock (syncLock)
                return testHashtable.Values.Where(e => e.UIComponent.SnapshotComponent == component).ToList();
        }

        public IList<UITest> GetAllTestsForComponent(ComponentUniqueName componentUniqueName)
        {
            // Matches on the component recorded in the test's name, not on its UIComponent.
            lock (syncLock)
                return testHashtable.Values.Where(test => Equals(test.TestName.Component, componentUniqueName)).ToList();
        }

        public IList<UIComponent> GetAllComponents()
        {
            lock (syncLock)
                return componentHashtable.Values.ToList();
        }

        public UIComponent GetComponent(ComponentUniqueName uniqueName)
        {
            lock (syncLock)
                return componentHashtable.TryGet(uniqueName);
        }

        public void AddComponent(UIComponent component)
        {
            lock (syncLock)
            {
                // Add throws if a component with the same unique name is already stored. Code
                // members are written through the indexer, so a repeated id replaces the earlier
                // entry.
                componentHashtable.Add(component.SnapshotComponent.UniqueName, component);

                foreach (var codeMember in component.CodeMembers)
                {
                    codeMemberIdHashtable[codeMember.Id] = codeMember;
                    // The file path is read from the underlying member, cast to
                    // SnapshotComponentMember.
                    codeMemberFilePathHashtable.Add(((SnapshotComponentMember)codeMember.CodeMember).FilePath, codeMember);
                }
            }
        }

        public void RemoveComponent(ComponentUniqueName uniqueName)
        {
            lock (syncLock)
            {
                var componentToRemove = componentHashtable.TryGet(uniqueName);
                // An unknown name is ignored.
                if (componentToRemove == null)
                    return;

                componentHashtable.Remove(uniqueName);

                foreach (var codeMember in componentToRemove.CodeMembers)
                {
                    codeMemberIdHashtable.Remove(codeMember.Id);
                    codeMemberFilePathHashtable.Remove(codeMember.FilePath, codeMember);
                }
            }
        }

        public UITest GetTest(TestName testName)
        {
            lock (syncLock)
                return testHashtable.TryGet(testName);
        }

        public UICodeMember GetCodeMemberById(MemberId codeMemberId)
        {
            lock (syncLock)
            {
                UICodeMember codeMember;
                if (codeMemberIdHashtable.TryGetValue(codeMemberId, out codeMember))
                    return codeMember;

                return null;
            }
        }

        public IEnumerable<UICodeMember> GetCodeMembersByFilePath(FilePath filePath)
        {
            lock (syncLock)
                return codeMemberFilePathHashtable.Get(filePath);
        }

        /// <summary>
        /// Merges tests, skipping names that are already stored and tests whose component is not
        /// currently stored. Each accepted test is rebound to the stored component and its entry
        /// location, then added through AddTest, which keeps fixture lists and update notifications
        /// in step. AddTest re-entering the held lock is allowed.
        /// </summary>
        public void LoadTestData(IList<UITest> tests)
        {
            lock (syncLock)
            {
                foreach (var test in tests)
                {
                    if (testHashtable.ContainsKey(test.TestName))
                        continue;

                    if (componentHashtable.ContainsKey(test.UIComponent.SnapshotComponent.UniqueName))
                    {
                        test.UIComponent = componentHashtable[test.UIComponent.SnapshotComponent.UniqueName];
                        if (test.EntryLocation != null)
                            test.EntryLocation = new TestEntryLocation((codeMemberIdHashtable).TryGet(test.EntryLocation.UICodeMember.Id) ?? test.EntryLocation.UICodeMember, test.EntryLocation.CodeMemberVersion, test.EntryLocation.LineNumber);

                        AddTest(test);
                    }
                }
            }
        }

        /// <summary>
        /// Disposable handle returned by AcquireLock; it holds the monitor from construction until
        /// Dispose.
        /// </summary>
        private sealed class AcquiredLock : IDisposable
        {
            private readonly object sharedLock;
            private readonly UIDataStore currentLock;

            public AcquiredLock(UIDataStore currentLock, object sharedLock)
            {
                this.sharedLock = sharedLock;
                this.currentLock = currentLock;

                Monitor.Enter(sharedLock);
            }

            public void Dispose()
            {
                // Resets the store's activeLock before leaving the monitor.
                currentLock.activeLock = null;
                Monitor.Exit(sharedLock);
            }
        }

        /// <summary>
        /// Handle from the latest AcquireLock call; set on acquire and cleared on dispose.
        /// </summary>
        private AcquiredLock activeLock;
    }
}
