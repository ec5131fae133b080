/*
 * Rebuilds the row set of the tests window from the UI data store whenever test data, filters,
 * grouping or search text change; each handler stores the new setting and calls RefreshData.
 * CreateUpdateEvent builds a fresh row dictionary: global and component warning rows first, then
 * filtered components and tests, which the current grouping strategy turns into rows. Test
 * statuses and pinned tests are remembered between builds so that rows whose tests newly fail,
 * newly load or become pinned are expanded along with their ancestors. The expanded rows found at
 * the end of one build are handed to the grouping strategy on the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.VSAddIn.UI.TestTree.GroupingStrategies;
using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
using nCrunch.VSAddIn.UI.TestTree.TreeRows;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.TestTree
{
    public class TestTreeSynchroniser : DataAwareWindowSynchroniser<TestsWindow>
    {
        /// <summary>
        /// Each new instance starts with this strategy until a grouping change event replaces it.
        /// </summary>
        public static TestTreeGroupingStrategy DefaultGroupingStrategy = new ProjectNamespaceFixtureTestGroupingStrategy();
        
        private IList<Func<UITest, bool>> _testFilters = new List<Func<UITest, bool>>();
        private IList<Func<UIComponent, bool>> _componentFilters = new List<Func<UIComponent, bool>>();

        private IDictionary<string, TestTreeRow> _dataRows;

        private readonly TestTreeSearchFilter _searchFilter = new TestTreeSearchFilter();
        private readonly IDictionary<TestName, UITestStatus> _previousTestStatus = new Dictionary<TestName, UITestStatus>();
        private readonly HashSet<TestName> _previouslyPinnedTests = new HashSet<TestName>(); 
        private TestTreeGroupingStrategy _grouping;
        private ExpandedRowCollection _expandedRows;

        public TestTreeSynchroniser()
        {
            _grouping = DefaultGroupingStrategy;

            // Only the test data and search text subscriptions pass a throttle interval to the
            // router.
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(TestDataChanged, throttleInterval: 250);
            EventRouter.SubscribeTo<TestTreeFiltersChangedEvent>(TestTreeFiltersChanged);
            EventRouter.SubscribeTo<TestTreeGroupingChangedEvent>(TestGroupingChanged);
            EventRouter.SubscribeTo<TestsWindowSearchTextChangedEvent>(SearchTermChanged, throttleInterval: 300);
        }

        private void TestGroupingChanged(TestTreeGroupingChangedEvent @event)
        {
            _grouping = @event.NewStrategy;
            RefreshData();
        }

        private void SearchTermChanged(TestsWindowSearchTextChangedEvent @event)
        {
            _searchFilter.SetFilter(@event.NewText);
            RefreshData();
        }

        private void TestTreeFiltersChanged(TestTreeFiltersChangedEvent @event)
        {
            _testFilters = @event.TestFilters;
            _componentFilters = @event.ComponentFilters;
            RefreshData();
        }

        protected override RoutedEvent CreateUpdateEvent()
        {
            var dataStore = ServiceLocator.Get<IUIDataStore>();

            // The dictionary is replaced on every build, and Dictionary.Add throws on a duplicate
            // key, so every row id added during one build must be unique.
            _dataRows = new Dictionary<string, TestTreeRow>();

            PopulateWarningMessageRows();

            var allComponents = dataStore.GetAllComponents();
            // Warning rows are built from the unfiltered components, so a component's warnings
            // still appear when component filters hide that component.
            PopulateComponentWarningRows(allComponents);
            allComponents = FilterComponents(allComponents);

            var tests = dataStore.AllTests.ToArray();
            // Fixture-level tests are kept out of filtering here and are added back only through
            // the fixture names collected below.
            var filteredTests = FilterTests(tests.Where(t => !t.TestName.IsFixtureTest));
            
            var complexTestDefinitions = filteredTests
                .Where(t => !t.TestName.IsFixtureTest)
                .Select(t => t.TestName.TestFixtureName)
                .ToHashSet();
            
            // A fixture-level test is added back when at least one of its tests passed the
            // filters, so a fixture shows exactly when it has a visible test.
            tests
                .Where(t => complexTestDefinitions.Contains(t.TestName))
                .Do(filteredTests.Add);

            // Descending order on a bool puts fixture tests (true) before ordinary tests; each
            // group is then ordered by display name.
            filteredTests = filteredTests
                .OrderByDescending(t => t.TestName.IsFixtureTest)
                .ThenBy(t => t.LongDisplayName)
                .ToArray();

            // The expanded rows from the previous build are passed in; on the first build this
            // field has not yet been set.
            _grouping.CreateTestTreeRows(allComponents, filteredTests, new TestTreeRowSet(_dataRows, _expandedRows));

            UpdateVisibleNodes();
            // This runs before the expanded rows are collected below, so the expansions it sets
            // are part of the new collection.
            RecordPreviousState(tests);

            _expandedRows = new ExpandedRowCollection(GetRootTestTreeRows());

            return new TestTreeUpdatedEvent(_dataRows.Values.ToArray(), _expandedRows, _searchFilter.IsSearchActive);
        }

        private IList<TreeGridRow> GetRootTestTreeRows()
        {
            var allRows = _dataRows.Values.Where(r => r.Parent == null).Cast<TreeGridRow>().ToList();

            // With no sort order, or a single ascending sort on Name, roots are ordered by Name
            // directly; any other order goes through the generic row sort.
            if (_dataSortOrder.Count == 0 || _dataSortOrder.Count == 1 && _dataSortOrder[0].Property.Name == "Name" && _dataSortOrder[0].SortOrder == SortOrder.Ascending)
                return allRows.OrderBy(n => ((TestTreeRow)n).Name).ToArray();

            return TreeGridRow.SortRows(allRows, _dataSortOrder);
        }
        
        /// <summary>
        /// When a test has no recorded status and is not in a first-load state, previousStatus
        /// stays at the enum default and the transition check below decides.
        /// </summary>
        private void RecordPreviousState(UITest[] tests)
        {
            foreach (var treeRow in _dataRows.Values)
            {
                var row = treeRow as ITestAssociatedNode;
                if (row == null)
                    continue;               

                UITestStatus previousStatus;
                if (!_previousTestStatus.TryGetValue(treeRow.TestName, out previousStatus))
                {
                    if (IsFirstLoad(row.TestStatus))
                    {
                        treeRow.IsExpanded = true;
                        treeRow.GetParentage().Do(r => r.IsExpanded = true);
                        continue;
                    }
                }

                // For example, Pass to Fail expands the row, but Fail to FailAndRunning does not,
                // because both are failure results.
                if (hasInterestingStatusTransition(row.TestStatus, previousStatus) || IsNewlyPinned(row))
                {
                    treeRow.IsExpanded = true;
                    treeRow.GetParentage().Do(r => r.IsExpanded = true);
                }
            }

            // The snapshot covers every test, not only the filtered ones, so a test hidden by a
            // filter keeps its history for the next build.
            _previousTestStatus.Clear();

            foreach (var t in tests)
                _previousTestStatus[t.TestName] = t.GetStatus();

            _previouslyPinnedTests.Clear();
            foreach (var test in tests.Where(t => t.IsPinned))
                _previouslyPinnedTests.Add(test.TestName);
        }

        private bool IsNewlyPinned(ITestAssociatedNode row)
        {
            return row.IsPinned && !_previouslyPinnedTests.Contains(row.TestName);
        }

        /// <summary>
        /// This is called with the row's current status and is true only for RunningForFirstTime or
        /// MemberOfLastBuild.
        /// </summary>
        private bool IsFirstLoad(UITestStatus previousStatus)
        {
            return previousStatus == UITestStatus.RunningForFirstTime || previousStatus==UITestStatus.MemberOfLastBuild;
        }

        /// <summary>
        /// True only when the current status is a failure result and the previous one is not.
        /// </summary>
        public bool hasInterestingStatusTransition(UITestStatus currentTestStatus, UITestStatus previousStatus)
        {
            if (!IsFailureResult(currentTestStatus))
                return false;

            return !IsFailureResult(previousStatus);
        }

        private bool IsFailureResult(UITestStatus status)
        {
            return status == UITestStatus.Fail || status == UITestStatus.FailAndOutOfDate || status == UITestStatus.FailAndRunning;
        }

        private void PopulateWarningMessageRows()
        {
            foreach (var ActiveWarning in ServiceLocator.Get<IGlobalWarningManager>().GetCurrentlyApplicableWarnings())
            {
                var GlobalUIWarning = new UIWarning(null, ActiveWarning, null);
                var Row = new WarningRow(null, GlobalUIWarning);
                _dataRows.Add(Row.Id, Row);
            }
        }

        private void PopulateComponentWarningRows(IEnumerable<UIComponent> allComponents)
        {
            foreach (var component in allComponents)
            {
                // Hidden warnings are matched against the string form of the warning definition's
                // id.
                var hiddenWarnings = component.SnapshotComponent.Config.HiddenWarnings.ToHashSet();

                foreach (var warning in component.SnapshotComponent.Warnings)
                {
                    var warningDefinition = Warnings.GetWarningById(warning.Key);
                    if (hiddenWarnings.Contains(warningDefinition.Id.ToString()))
                        continue;

                    var uiWarning = new UIWarning(component, warningDefinition, warning.Value);
                    var warningRow = new WarningRow(component.SnapshotComponent, uiWarning);
                    _dataRows.Add(warningRow.Id, warningRow);
                }
            }
        }

        /// <summary>
        /// The filters are chained with Where, so a component must pass every filter and then the
        /// search filter; evaluation is deferred until the search filter enumerates.
        /// </summary>
        private IList<UIComponent> FilterComponents(IEnumerable<UIComponent> components)
        {
            foreach (var filter in _componentFilters)
                components = components.Where(filter);

            return _searchFilter.FilterComponents(components);
        }

        private IList<UITest> FilterTests(IEnumerable<UITest> tests)
        {
            foreach (var filter in _testFilters)
                tests = tests.Where(filter);

            return _searchFilter.FilterTests(tests);
        }

        private void UpdateVisibleNodes()
        {
            // Deepest rows are processed first, so a parent's structure-dependent values are
            // computed after all of its children's.
            foreach (var node in _dataRows.Values.OrderByDescending(n => n.Depth))
                node.ApplyStructureDependentValues();
        }

        private void TestDataChanged(TestDataUpdatedEvent @event)
        {
            RefreshData();
        }
    }
}
