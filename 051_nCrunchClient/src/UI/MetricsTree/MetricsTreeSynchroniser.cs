/*
 * Keeps the metrics tree window's rows in step with the model. Structural or filter changes
 * rebuild the whole tree in CreateUpdateEvent, which caches the rows in _rows, carries over
 * expansion state and applies any one-shot expansion override. Test data updates instead
 * recalculate metrics on the cached rows and publish only the resulting change set. The tests that
 * count towards metrics come from combining the test filter setting with the set last supplied by
 * a coverage filter change.
 */
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Settings;
using nCrunch.Client.Settings.ChangeHandlers;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client.UI.MetricsTree
{
	public class MetricsTreeSynchroniser : DataAwareWindowSynchroniser
	{
		public MetricsTreeSynchroniser( UIState uiState )
			: base( uiState )
		{
			// Structural and display-setting changes trigger a full rebuild; test data updates
			// take the incremental path.
			EventRouter.SubscribeTo<ComponentsAddedEvent>( delegate { RefreshData(); }, priority: 250 );
			EventRouter.SubscribeTo<ComponentRemovedEvent>( delegate { RefreshData(); }, priority: 250 );
			EventRouter.SubscribeTo<TestDataUpdatedEvent>( testDataUpdated, priority: 1500 );
			EventRouter.SubscribeTo<MetricsTreeSetRowExpansionEvent>( setRowExpansion );
			EventRouter.SubscribeTo<MetricsExclusionsUpdatedEvent>( delegate { RefreshData(); } );
			EventRouter.SubscribeTo<CoverageFilterChangedEvent>( coverageFilterChanged );
			EventRouter.SubscribeTo<ShowMetricsForTestsChangedEvent>( delegate { RefreshData(); } );
			EventRouter.SubscribeTo<SettingValueChangedEvent>( delegate { RefreshData(); }, targetSettingId: ServiceLocator.Get<ClientSettings>().MetricsTreeSortOrder.Id );
			EventRouter.SubscribeTo<SettingValueChangedEvent>( delegate { RefreshData(); }, targetSettingId: ServiceLocator.Get<ClientSettings>().MetricsTreeShowExcludedMetrics.Id );
			EventRouter.SubscribeTo<SettingValueChangedEvent>( delegate { RefreshData(); }, targetSettingId: ServiceLocator.Get<ClientSettings>().MetricsTreeShowTestProjects.Id );
			_dataStore = ServiceLocator.Get<IModelDataStore>();
		}

		protected override bool RequiresClientModelAligned => true;

		/// <summary>
		/// Does nothing while the window is closed. With no cached rows it falls back to a full
		/// rebuild; otherwise it recalculates metrics within a change set sorted like the tree and
		/// publishes it only if it is non-empty.
		/// </summary>
		private void testDataUpdated( TestDataUpdatedEvent e )
		{
			if ( !WindowIsOpen )
				return;

			if ( _rows == null )
				RefreshData();
			else
			{
				_rows.StartBuildingChangeSet( ServiceLocator.Get<ClientSettings>().MetricsTreeSortOrder.Get().GetDataSortDirectives( typeof (MetricsTreeRow) ) );

				// If recalculation reports failure, nothing is published.
				if ( !trySynchroniseRowsWithMetricsChanges() )
					return;

				var changeSet = _rows.StopBuildingChangeSet();
				if ( changeSet.Changes.Count == 0 )
					return;

				EventRouter.Publish( ServiceLocator.Get<IEventPreserializer>().PreserializeEventForPrimaryLane( new MetricsTreeUpdatedEvent( changeSet ) ) );
			}
		}

		private bool trySynchroniseRowsWithMetricsChanges()
		{
			// Expects exactly one root row, the solution row built by CreateUpdateEvent.
			var metricsRootRow = (MetricsTreeRow) _rows.RootRows.Single();
			return metricsRootRow.TryCalculateMetrics( _rows, identifyTargetedTests(), _dataStore.CoverageDatabase );
		}

		/// <summary>
		/// Keeps the new targeted tests for later incremental updates as well as for this rebuild.
		/// </summary>
		private void coverageFilterChanged( CoverageFilterChangedEvent e )
		{
			_testsTargetedBySpying = e.TestsToTarget;
			RefreshData();
		}

		protected override RoutedEvent CreateUpdateEvent()
		{
			var model = ServiceLocator.Get<IModelDataStore>();

			var rootRow = new MetricsSolutionRow( "#SOLUTION#" );

			var components = model.GetAllComponents();

			var settings = ServiceLocator.Get<ClientSettings>();
			if ( !settings.MetricsTreeShowTestProjects.Get() )
				components = components.Where( c => !c.SnapshotComponent.IsTestProject ).ToArray();

			// With no components to show, the cache is cleared so the next test data update
			// rebuilds instead of patching.
			if ( components.Count == 0 )
			{
				_rows = null;
				return new MetricsTreeUpdatedEvent( new TreeGridRowCollection( new List<TreeGridRow>( 0 ) ) );
            }

            foreach ( var component in components )
            {
                var componentRow = new MetricsComponentRow( component );
                rootRow.AddChild( componentRow );
                componentRow.CreateChildRowsForComponent();
            }

            // If the new treegrid rows vary only by ordering, we need to take the cached rows into account
            // in order to correctly track whether or not we need to synchronise expanded states.
            if ( _rows != null || _rowExpansionOverride.HasValue )
                checkForPreviouslyExpandedRows( rootRow );

            // Unlike the incremental path, no row collection is passed here; the full tree is
            // published below.
            rootRow.TryCalculateMetrics( null, identifyTargetedTests(), _dataStore.CoverageDatabase );

            var rows = new List<TreeGridRow> { rootRow };
            // Removal happens after metrics are calculated, so it only hides rows.
            if ( !settings.MetricsTreeShowExcludedMetrics.Get() )
                TreeGridRow.RemoveRows<MetricsTreeRow>( rows, t => ( (MetricsTreeRow) t ).IsExcludedFromAggregation );

            // The sorted tree becomes the cache that incremental updates and expansion carry-over
            // work on.
            _rows = new TreeGridRowCollection( TreeGridRow.SortRows( rows, settings.MetricsTreeSortOrder.Get().GetDataSortDirectives( typeof (MetricsTreeRow) ) ) );
            
            // Since we've just used the flag, we need to remove it in preparation for next time.
            _rowExpansionOverride = null;
            
            return ServiceLocator.Get<IEventPreserializer>().PreserializeEventForPrimaryLane( new MetricsTreeUpdatedEvent( _rows ) );
        }

		/// <summary>
		/// With no targeted set and a Nodes.True filter it returns null; with only a targeted set,
		/// that set; with only a filter, the matching tests; with both, their intersection. For
		/// example, a filter matching A, B and C with a targeted set of {B, D} gives {B}.
		/// </summary>
		private HashSet<TestName> identifyTargetedTests()
		{
			//Filling a new collection from all tests has a cost.  In the interest of minimising that when we're not filtering, we return null to indicate to the calling code that all possible tests should be considered.

			var testFilter = ServiceLocator.Get<ClientSettings>().ShowMetricsForTests.Get();
			var noSpyingFilter = _testsTargetedBySpying != null && _testsTargetedBySpying.Count > 0;
			if ( !noSpyingFilter && testFilter is Nodes.True )
				return null;

			if ( testFilter is Nodes.True )
				return _testsTargetedBySpying;

			var testsMatchingFilter = ServiceLocator.Get<IModelDataStore>().AllTests.Where( testFilter.Evaluate ).Select( t => t.TestName );
			if ( !noSpyingFilter )
				return testsMatchingFilter.ToHashSet();

			return testsMatchingFilter.Where( _testsTargetedBySpying.Contains ).ToHashSet();
		}

		/// <summary>
		/// Applied to every row on the next rebuild, then cleared.
		/// </summary>
		private void setRowExpansion( MetricsTreeSetRowExpansionEvent e )
		{
			_rowExpansionOverride = e.IsExpanded;
			RefreshData();
		}

        /// <summary>
        /// Recursive. The override, when set, wins over the cached row's state, and rows not found
        /// in the cache keep their default.
        /// </summary>
        private void checkForPreviouslyExpandedRows( MetricsTreeRow row )
        {
            var oldRow = _rows?.GetRowById( row.Id );
            if ( _rowExpansionOverride.HasValue )
                row.IsExpanded = _rowExpansionOverride.Value;
            else if ( oldRow != null )
                row.IsExpanded = oldRow.IsExpanded;

            foreach ( var childRow in row.ChildRows )
                checkForPreviouslyExpandedRows( (MetricsTreeRow) childRow );
        }

		/// <summary>
		/// Null until the first non-empty rebuild, and null again after a rebuild with no
		/// components.
		/// </summary>
		private TreeGridRowCollection _rows;
		/// <summary>
		/// One-shot expansion state for all rows, consumed by the next rebuild.
		/// </summary>
		private bool? _rowExpansionOverride;
		/// <summary>
		/// Tests from the last coverage filter change; null or empty means no such restriction.
		/// </summary>
		private HashSet<TestName> _testsTargetedBySpying;
		private IModelDataStore _dataStore;
	}
}
