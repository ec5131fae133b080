/*
 * Keeps the tests-window tree in step with the client model. CreateUpdateEvent does a full
 * rebuild: it builds a fresh row collection from every component and test, applies filtering and
 * grouping, sorts it and publishes the whole collection. After that, the component, test, warning
 * and error handlers edit the stored collection in place inside a change set and publish only the
 * changes. Changes to filters, search text, grouping and three watched settings call RefreshData
 * instead, which asks for a full rebuild. Incremental edits do nothing while the window is closed,
 * and they fall back to a rebuild when no collection has been built yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.UI.TestTree
{
	public class TestTreeSynchroniser : DataAwareWindowSynchroniser
	{
		/// <summary>
		/// Shared strategy used when there is no UI state, or when the UI state holds no grouping
		/// strategy.
		/// </summary>
		public static TestTreeGroupingStrategy DefaultGroupingStrategy = new ProjectNamespaceFixtureTestGroupingStrategy();

		/// <summary>
		/// Holds both the data filters and the search text; it is passed to the grouping strategy,
		/// which uses it to decide which components and tests get rows.
		/// </summary>
		private TestTreeDataFilter _filter = new TestTreeDataFilter();
		private TestTreeGroupingStrategy _groupingStrategy;
		/// <summary>
		/// The collection last published to the window. It stays null until the first
		/// CreateUpdateEvent completes, and synchroniseUsingChangeSet treats null as a need for a
		/// full refresh.
		/// </summary>
		private TreeGridRowCollection _rows;
		
		public TestTreeSynchroniser(UIState uiState) : base(uiState)
		{
			EventRouter.SubscribeTo<TestDataUpdatedEvent>(testDataUpdated);
			EventRouter.SubscribeTo<WarningsUpdatedEvent>(warningsUpdated);
			EventRouter.SubscribeTo<GlobalErrorsUpdatedEvent>(errorsUpdated);
			EventRouter.SubscribeTo<ComponentDataUpdatedEvent>(componentDataUpdated);
			EventRouter.SubscribeTo<TestTreeFiltersChangedEvent>(testTreeFiltersChanged);
			EventRouter.SubscribeTo<TestTreeGroupingChangedEvent>(groupingChanged);
			EventRouter.SubscribeTo<TestsWindowSearchTextChangedEvent>(testsWindowSearchTextChanged, default(EventSubscriptionThread), null, 1000);

            // Each of these subscriptions is given one setting's Id, and every change it reports
            // triggers a full rebuild rather than an incremental change.
            EventRouter.SubscribeTo<SettingValueChangedEvent>( e => { RefreshData(); }, default(EventSubscriptionThread), ServiceLocator.Get<ClientSettings>().LogToOutputWindow.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>( e => { RefreshData(); }, default(EventSubscriptionThread), ServiceLocator.Get<ClientSettings>().TestsWindowTreeSortOrder.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>( e => { RefreshData(); }, default(EventSubscriptionThread), ServiceLocator.Get<CoreSettings>().LogVerbosity.Id);


            // Restores the filters and grouping from the stored UI state; a state without a
            // grouping strategy falls back to the default.
            if (uiState != null)
			{
                _filter.DataFilters.AddRange(uiState.TestTreeDataFilters);

                _groupingStrategy = uiState.TestTreeGroupingStrategy ?? DefaultGroupingStrategy;
				return;
			}

			_groupingStrategy = DefaultGroupingStrategy;
        }

		protected override bool RequiresClientModelAligned => true;

		/// <summary>
		/// Changing the grouping rebuilds the tree from scratch rather than moving existing rows.
		/// </summary>
		private void groupingChanged(TestTreeGroupingChangedEvent e)
		{
			_groupingStrategy = e.NewStrategy;
			RefreshData();
		}

		private void testsWindowSearchTextChanged(TestsWindowSearchTextChangedEvent e)
		{
			_filter.SearchFilter.SetFilter(e.NewText);
			RefreshData();
		}

		private void testTreeFiltersChanged(TestTreeFiltersChangedEvent e)
		{
			// Replaces the list rather than appending to it, so filters that were removed from the
			// UI are dropped.
			_filter.DataFilters.Clear();
			_filter.DataFilters.AddRange(e.TestFilters);

			RefreshData();
		}

        private void componentDataUpdated(ComponentDataUpdatedEvent e)
		{
            synchroniseUsingChangeSet(() =>
		    {
                // Removals run first, then additions, then changes. AddComponent may return null,
                // hence the conditional call on a new row.
                foreach (var component in e.RemovedComponents)
                    _groupingStrategy.RemoveComponent(component, _rows);

                foreach (var component in e.NewComponents)
                    _groupingStrategy.AddComponent(component, _rows, _filter)?.ApplyStructureDependentValues();

                foreach (var component in e.ChangedComponents)
                {
                    // Existing component rows are looked up by the lowercased unique name.
                    TestTreeRow existingRow = (TestTreeRow)_rows.GetRowById(component.UniqueName.ToString().ToLower());

                    // A changed component with no row may now pass the filter, so adding it is
                    // attempted again.
                    if (existingRow == null)
                    {
                        TestTreeRow newRow = _groupingStrategy.AddComponent(component, _rows, _filter);

                        if (newRow != null)
                            _rows.UpdateRow(newRow, newRow.ApplyStructureDependentValues);
                    }
                    else if (!_groupingStrategy.ComponentShouldExistInTree(component, _filter) && existingRow.ChildRows.Count == 0)
                    {
                        // The row is removed only when the component no longer belongs in the tree
                        // and has no child rows; a row that still has children is kept and
                        // refreshed by the branch below.
                        _groupingStrategy.RemoveComponent(component, _rows);
                    }
                    else
                    {
                        // Refreshing inside UpdateRow records the edit in the current change set.
                        _rows.UpdateRow(existingRow, () =>
                        {
                            existingRow.ApplyStructureDependentValues();
                            existingRow.Refresh();
                        });
                    }
                }

                // Component changes can alter component warnings, so warning and error rows are
                // reconciled in the same change set.
                synchroniseWarnings();
                synchroniseErrors();
            });
		}

		private void warningsUpdated(WarningsUpdatedEvent e)
		{
			synchroniseUsingChangeSet(synchroniseWarnings);
		}

		private void errorsUpdated(GlobalErrorsUpdatedEvent e)
		{
			synchroniseUsingChangeSet(synchroniseErrors);
		}

		private void testDataUpdated(TestDataUpdatedEvent e)
        {
            synchroniseUsingChangeSet(() =>
            {
				IModelDataStore dataStore = ServiceLocator.Get<IModelDataStore>();

				// Parents are gathered across adds, updates and removals so that each one is
				// refreshed only once, after every edit has been made.
				HashSet<TestTreeRow> potentiallyChangedParents = new HashSet<TestTreeRow>();
				List<TestTreeRow> newOrUpdatedRows = new List<TestTreeRow>();

				// Tests that the data store no longer holds are skipped. Fixture tests never get
				// rows of their own.
				foreach (var test in e.NewTests.Where(t => dataStore.GetTest(t.TestName)!=null).ToArray())
				{
					if (!test.TestName.IsFixtureTest)
						addTestUsingFilter(test, _rows, potentiallyChangedParents, newOrUpdatedRows);
				}

				var updatedTests = e.UpdatedTests.Where(t => dataStore.GetTest(t.TestName)!=null).ToArray();
				foreach (var test in updatedTests)
				{
					if (!test.TestName.IsFixtureTest)
					{
						// An updated test that now fails the filter is removed using its previous
						// discovery data, where its row was placed, falling back to the current
						// data when there is none.
						if (_filter.FilterTest(test))
							_groupingStrategy.AddOrUpdateTest(test, test.PreviousDiscoveryData, _rows, _filter, potentiallyChangedParents, newOrUpdatedRows);
						else
							_groupingStrategy.RemoveTest(test.TestName, test.PreviousDiscoveryData ?? test.DiscoveryData, _rows, _filter, potentiallyChangedParents);
					}
				}

                foreach (var test in e.RemovedTests)
                {
					if (!test.TestName.IsFixtureTest)
						_groupingStrategy.RemoveTest(test.TestName, test.DiscoveryData, _rows, _filter, potentiallyChangedParents);
				}
			
				// Updated fixture tests run last and only mark the rows that need refreshing.
				foreach (var test in updatedTests)
				{
					if (test.TestName.IsFixtureTest)
						_groupingStrategy.IdentifyPotentiallyChangedRowsForFixture(test, _rows, potentiallyChangedParents);
				}

				// Refreshes the deepest rows first, so a parent recomputes from children that are
				// already up to date. Each row is fetched again by Id because it may have been
				// removed or replaced during the edits.
				foreach (var parentRow in potentiallyChangedParents.OrderByDescending(x => x.Depth))
				{
					TestTreeRow updatedRow = (TestTreeRow)_rows.GetRowById(parentRow.Id);
					if (updatedRow != null)
						_rows.UpdateRow(updatedRow, () =>
						{
							updatedRow.Refresh();
							updatedRow.ApplyStructureDependentValues();
						});
				}

				synchroniseWarnings();
                synchroniseErrors();

				adjustExpansionOfRows(newOrUpdatedRows);
            });
		}

		private IList<DataSortDirective> GetDataSortOrder()
		{
			return ServiceLocator.Get<ClientSettings>().TestsWindowTreeSortOrder.Get().GetDataSortDirectives(typeof(TestTreeRow));
		}

		/// <summary>
		/// Every edit made by the action between StartBuildingChangeSet and StopBuildingChangeSet
		/// is collected, and an event is published only when at least one change was recorded.
		/// </summary>
		private void synchroniseUsingChangeSet(Action synchronisationAction)
		{
			if (!WindowIsOpen)
				return;

			if (_rows == null)
			{
				RefreshData();
				return;
			}

			_rows.StartBuildingChangeSet(GetDataSortOrder());

			synchronisationAction();

			TreeGridCollectionChangeSet changeSet = _rows.StopBuildingChangeSet();
			if (changeSet.Changes.Count > 0)
				EventRouter.Publish(ServiceLocator.Get<IEventPreserializer>().PreserializeEventForPrimaryLane(new TestTreeUpdatedEvent(changeSet)));
		}

        /// <summary>
        /// New tests pass null as previous discovery data because they have no earlier placement in
        /// the tree.
        /// </summary>
        private void addTestUsingFilter(ModelTest test, TreeGridRowCollection rows, HashSet<TestTreeRow> potentiallyChangedParents,
                                        List<TestTreeRow> newOrUpdatedRows)
		{
			if (_filter.FilterTest(test))
				_groupingStrategy.AddOrUpdateTest(test, null, rows, _filter, potentiallyChangedParents, newOrUpdatedRows);
		}

		/// <summary>
		/// Adds a warning row when it is missing or its hint text differs, then removes root
		/// warning rows that are no longer required. For example, a component warning that is
		/// hidden in settings drops out of the dictionary, so its row is removed.
		/// </summary>
		private void synchroniseWarnings()
		{
			IDictionary<string, WarningRow> warnings = getAllRequiredWarningRows();

			foreach (WarningRow warningRow in warnings.Values)
			{
				WarningRow currentValue = (WarningRow)_rows.GetRowById(warningRow.Id);

				if (currentValue == null || currentValue.Warning.HintText != warningRow.Warning.HintText)
					_rows.AddOrReplaceRow(warningRow);
			}

			foreach (WarningRow row in _rows.RootRows.OfType<WarningRow>().ToArray())
			{
				if (!warnings.ContainsKey(row.Id))
					_rows.RemoveRow(row.Id);
			}
		}

		/// <summary>
		/// Error rows are added once per error Id and never replaced; a row is removed when the
		/// manager no longer has its error.
		/// </summary>
		private void synchroniseErrors()
		{
			GlobalErrorManager globalErrorManager = ServiceLocator.Get<GlobalErrorManager>();

			foreach (var error in globalErrorManager.Errors)
			{
				if (_rows.GetRowById(error.Id) == null)
					_rows.AddOrReplaceRow(new ErrorRow(error));
			}

			foreach (ErrorRow row in _rows.RootRows.OfType<ErrorRow>().ToArray())
			{
				if (!globalErrorManager.ErrorExists(row.Id))
					_rows.RemoveRow(row.Id);
			}
		}

		/// <summary>
		/// Uses Dictionary.Add, so two warning rows with the same Id make it throw.
		/// </summary>
		private IDictionary<string, WarningRow> getAllRequiredWarningRows()
		{
			var result = new Dictionary<string, WarningRow>();

			addGlobalWarnings(result);

	        IList<ModelComponent> components = ServiceLocator.Get<IModelDataStore>().GetAllComponents();
	        addWarningsForComponents(components, result);

			return result;
		}

		/// <summary>
		/// Builds a separate collection and assigns _rows only after sorting and expansion. Until
		/// then adjustExpansionOfRows still sees the previous collection and can carry over which
		/// rows were expanded.
		/// </summary>
		protected override RoutedEvent CreateUpdateEvent()
		{
            using (var reporter = new ProgressReporter(ProgressActivityType.TestsWindow, Guid.NewGuid(), "Updating Tests Window"))
            {
                IModelDataStore dataStore = ServiceLocator.Get<IModelDataStore>();

                TreeGridRowCollection rows = new TreeGridRowCollection();
                IList<DataSortDirective> sortOrder = GetDataSortOrder();
                rows.StartBuildingNewCollection(sortOrder);

                foreach (KeyValuePair<string, WarningRow> warning in getAllRequiredWarningRows())
                    rows.AddOrReplaceRow(warning.Value);

                using (ProgressTask groupingProgressTask = reporter.BeginTask("Reading projects", ProgressTaskReportingStyle.Percentage))
                {
                    groupingProgressTask.SetAllProgress(0, 10, 1);
                    foreach (ModelComponent component in dataStore.GetAllComponents().ToProgressTracker(groupingProgressTask))
                        _groupingStrategy.AddComponent(component, rows, _filter);
                }

                var newOrUpdatedRows = new List<TestTreeRow>();

                using (ProgressTask filteringProgressTask = reporter.BeginTask("Filtering tests", ProgressTaskReportingStyle.Percentage))
                {
                    filteringProgressTask.SetAllProgress(0, 10, 1);
                    foreach (ModelTest test in dataStore.AllTests.ToProgressTracker(filteringProgressTask))
                    {
                        if (!test.TestName.IsFixtureTest)
                            addTestUsingFilter(test, rows, null, newOrUpdatedRows);
                    }
                }

                using (ProgressTask structureProgressTask = reporter.BeginTask("Structuring tree", ProgressTaskReportingStyle.Percentage))
                {
                    structureProgressTask.SetAllProgress(0, 10, 1);
                    // Structure values are applied after every row exists, deepest first, so
                    // aggregates see complete children.
                    applyStructureDependentValuesToNodes(rows.AllRows.Cast<TestTreeRow>().ToProgressTracker(structureProgressTask, rows.AllRows.Count));
                }

                using (reporter.BeginTask("Sorting tree", ProgressTaskReportingStyle.Static))
                    TreeGridRow.SortRows(rows.RootRows, sortOrder);

                adjustExpansionOfRows(newOrUpdatedRows);

                // Error rows are first added here, because the synchronise methods work against
                // _rows.
                _rows = rows;
                synchroniseWarnings();
                synchroniseErrors();

                using (ProgressTask pipingProgressTask = reporter.BeginTask("Piping data from engine", ProgressTaskReportingStyle.Static))
                {
                    pipingProgressTask.SetAllProgress(0, 1, 1);
                    return ServiceLocator.Get<IEventPreserializer>().PreserializeEventForPrimaryLane(new TestTreeUpdatedEvent(_rows));
                }
            }
		}

		/// <summary>
		/// Failing, never-run and pinned tests are expanded together with all their ancestors.
		/// Other rows take the expanded state of the row with the same Id in the current
		/// collection, when there is one.
		/// </summary>
		private void adjustExpansionOfRows(List<TestTreeRow> newOrUpdatedRows)
		{
			foreach (var testTreeRow in newOrUpdatedRows)
			{
				if (testTreeRow is TestAssociatedRow)
				{
					var testRow = (TestAssociatedRow)testTreeRow;

					if (testRow.Test.IsFail || (!testRow.Test.HasRun || testRow.Test.IsPinned))
					{
						testTreeRow.IsExpanded = true;
						testTreeRow.GetParentage().Do(p=>p.IsExpanded=true);
						continue;
					}
				}

                if (_rows != null)
                {
                    var existingRow = _rows.GetRowById(testTreeRow.Id);
                    if (existingRow != null && existingRow.IsExpanded)
                        testTreeRow.IsExpanded = true;
                }
            }
		}

		private void addGlobalWarnings(IDictionary<string, WarningRow> warnings)
		{
			IGlobalWarningManager manager = ServiceLocator.Get<IGlobalWarningManager>();

			var allWarnings = manager.GetCurrentlyApplicableWarnings();

			foreach (var warning in allWarnings)
			{
				// Global warnings carry an empty component name and no component.
				UIWarning uiWarning = new UIWarning(ComponentUniqueName.Empty, warning.Id, null);
				WarningRow treeRow = new WarningRow(null, uiWarning);
				warnings.Add(treeRow.Id, treeRow);
			}
		}

        private void addWarningsForComponents(IList<ModelComponent> components, IDictionary<string, WarningRow> warnings)
        {
            foreach (ModelComponent component in components)
            {
                // Hidden warning Ids are stored per component and compared as strings.
                HashSet<string> hiddenWarningIds = ServiceLocator.Get<ClientSettings>().HiddenComponentWarnings.Get(component.UniqueName).ToHashSet();

                foreach (var warning in component.SnapshotComponent.Warnings)
                {
                    Warning knownWarning = Warnings.GetWarningById(warning.Key);
                    if (!hiddenWarningIds.Contains(knownWarning.Id.ToString()))
                    {
                        UIWarning uiWarning = new UIWarning(component.SnapshotComponent.UniqueName, knownWarning.Id, warning.Value);
                        WarningRow treeRow = new WarningRow(component.SnapshotComponent, uiWarning);
                        warnings.Add(treeRow.Id, treeRow);
                    }
                }
            }
        }

        private void applyStructureDependentValuesToNodes(IEnumerable<TestTreeRow> rows)
		{
			// Deepest rows go first so that parents compute from finished children.
			foreach (TestTreeRow row in rows.OrderByDescending(x => x.Depth))
				row.ApplyStructureDependentValues();
		}
	}
}
