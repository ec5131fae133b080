/*
 * Rebuilds the metrics tree from the UI data store whenever test data, exclusions, the coverage
 * filter, the engine mode, the expansion override or the show-excluded flag change.
 * CreateUpdateEvent builds a solution row with one component row per component. It restores each
 * row's expansion state and computes metrics from the root down. It can strip excluded rows, then
 * sorts the tree and publishes both the flat row list and the sorted tree. The expansion state
 * saved from each rebuild is used to restore the expansion of the next one.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class MetricsTreeSynchroniser : DataAwareWindowSynchroniser<MetricsTreeWindow>
    {
        /// <summary>
        /// Expansion state of the last published tree, looked up by row Id to carry expansion
        /// across rebuilds.
        /// </summary>
        private ExpandedRowCollection _previousRows;
        /// <summary>
        /// When set, forces every row's expansion on the next rebuild, after which it is cleared.
        /// </summary>
        private bool? _expansionOverride;
        private MetricsTreeCoverageFilterWatcher _coverageFilterWatcher;
        /// <summary>
        /// True until a show-excluded event says otherwise.
        /// </summary>
        private bool _showExcludedMetrics = true;

        public MetricsTreeSynchroniser()
        {
            _coverageFilterWatcher = ServiceLocator.Get<MetricsTreeCoverageFilterWatcher>();

            EventRouter.SubscribeTo<TestDataUpdatedEvent>(OnTestDataUpdated, default(EventSubscriptionThread), null, 250);
            EventRouter.SubscribeTo<MetricsTreeSetRowExpansionEvent>(OnSetRowExpansion);
            EventRouter.SubscribeTo<MetricsExclusionsUpdatedEvent>(OnExclusionsUpdated);
            EventRouter.SubscribeTo<CoverageFilterChangedEvent>(OnCoverageFilterChanged);
            EventRouter.SubscribeTo<EngineModeSwitchCompletedEvent>(OnEngineModeSwitchCompleted);
            EventRouter.SubscribeTo<MetricsShowExcludedMetricsChangedEvent>(OnShowExcludedMetricsChanged);
        }

        private void OnShowExcludedMetricsChanged(MetricsShowExcludedMetricsChangedEvent e)
        {
            _showExcludedMetrics = e.NewValue;
            RefreshData();
        }

        protected override RoutedEvent CreateUpdateEvent()
        {
            var dataStore = ServiceLocator.Get<IUIDataStore>();
            ISnapshotConfig snapshotConfig = ServiceLocator.Get<ISnapshot>().Config;
            var solutionRow = new MetricsSolutionRow("SOLUTION", snapshotConfig);

            IList<UIComponent> components = dataStore.GetAllComponents();
            // With no components, an empty event is returned, and the saved expansion state and
            // any override are left as they were.
            if (components.Count == 0)
                return new MetricsTreeDataUpdatedEvent(new MetricsTreeRow[0], new ExpandedRowCollection(new MetricsTreeRow[0]));

            HashSet<TestName> testsTargetedByFilter = GetTestsTargetedByFilter();

            foreach (var component in components)
            {
                var componentRow = new MetricsComponentRow(component.SnapshotComponent.UniqueName.ToString(), snapshotConfig, component, testsTargetedByFilter);
                componentRow.Parent = solutionRow;
                solutionRow.ChildRows.Add(componentRow);
            }

            // The flat list holds references to the same row objects, so metrics computed
            // afterwards still show through it.
            var allRows = new List<MetricsTreeRow>();
            solutionRow.AddToList(allRows);

            if (_previousRows != null || _expansionOverride.HasValue)
                RestoreExpansionState(solutionRow);

            // Metrics are computed before excluded rows are removed, so totals still report
            // excluded lines even when those rows are hidden.
            solutionRow.CalculateMetrics();

            var rootRows = new List<TreeGridRow> { solutionRow };
            if (!_showExcludedMetrics)
            {
                // Excluded rows are removed from both the flat list and the tree so the two views
                // stay consistent.
                allRows.RemoveAll(row => row.IsExcludedFromAggregation);
                TreeGridRow.RemoveRows<MetricsTreeRow>(rootRows, row => ((MetricsTreeRow)row).IsExcludedFromAggregation);
            }

            var expandedRows = new ExpandedRowCollection(TreeGridRow.SortRows(rootRows, _dataSortOrder));
            // The override is consumed here, so later refreshes go back to the saved per-row
            // expansion.
            _previousRows = expandedRows;
            _expansionOverride = null;
            return new MetricsTreeDataUpdatedEvent(allRows, expandedRows);
        }

        /// <summary>
        /// Combines the engine mode's metrics filter with the watcher's targeted tests. A True
        /// filter with no targets gives null, and a True filter with targets gives the watcher's
        /// own set. Any other filter is evaluated over all tests and, when targets exist,
        /// intersected with them.
        /// </summary>
        private HashSet<TestName> GetTestsTargetedByFilter()
        {
            SelectorNode metricsFilter = ServiceLocator.Get<IEngineModeController>().CurrentMode.MetricsCoverageFilter;
            bool hasTargetedTests = _coverageFilterWatcher.TestsTargetedByFilter != null && _coverageFilterWatcher.TestsTargetedByFilter.Count > 0;

            if (!hasTargetedTests && metricsFilter is True)
                return null;

            if (metricsFilter is True)
                return _coverageFilterWatcher.TestsTargetedByFilter;

            IEnumerable<UITest> filteredTests = ServiceLocator.Get<IUIDataStore>().AllTests.Where(metricsFilter.Evaluate);
            IEnumerable<TestName> testNames = filteredTests.Select(test => test.TestName);

            if (!hasTargetedTests)
                return testNames.ToHashSet();

            // For example, a filter matching tests A, B and C with targets B and D yields {B}.
            return testNames.Where(_coverageFilterWatcher.TestsTargetedByFilter.Contains).ToHashSet();
        }

        private void OnSetRowExpansion(MetricsTreeSetRowExpansionEvent e)
        {
            _expansionOverride = e.IsExpanded;
            RefreshData();
        }

        /// <summary>
        /// The override takes precedence over saved state. A row whose Id is not in the saved state
        /// keeps its default expansion. The walk recurses through every child.
        /// </summary>
        private void RestoreExpansionState(MetricsTreeRow row)
        {
            TreeGridRow previousRow = _previousRows != null ? _previousRows.GetRowById(row.Id) : null;

            if (_expansionOverride.HasValue)
                row.IsExpanded = _expansionOverride.Value;
            else if (previousRow != null)
                row.IsExpanded = previousRow.IsExpanded;

            foreach (TreeGridRow child in row.ChildRows)
                RestoreExpansionState((MetricsTreeRow)child);
        }

        private void OnTestDataUpdated(TestDataUpdatedEvent e)
        {
            RefreshData();
        }

        private void OnExclusionsUpdated(MetricsExclusionsUpdatedEvent e)
        {
            RefreshData();
        }

        private void OnCoverageFilterChanged(CoverageFilterChangedEvent e)
        {
            RefreshData();
        }

        private void OnEngineModeSwitchCompleted(EngineModeSwitchCompletedEvent e)
        {
            RefreshData();
        }
    }
}
