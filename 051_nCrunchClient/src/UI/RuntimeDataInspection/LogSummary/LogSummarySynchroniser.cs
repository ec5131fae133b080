/*
 * Builds a test's log summary. On a LogSummaryRequestedEvent it fetches the scope tables of each
 * component that has a structure, turns each scope entry into a LogSummaryRow, and links the rows
 * into a tree by parent scope. It then computes totals and percentages, sorts by the saved sort
 * order and publishes a LogSummaryProvidedEvent. The last requested test is remembered, so a
 * change to the sort-order setting rebuilds that test's summary. A failed query publishes the
 * event with an error message instead of rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.RuntimeDataInspection.LogSummary
{
	public class LogSummarySynchroniser
	{
        /// <summary>
        /// Largest total allocation comes first, with file and then line breaking ties; the names
        /// refer to LogSummaryRow properties.
        /// </summary>
        public static readonly TreeGridDataSortOrder DefaultDataSortOrder = new TreeGridDataSortOrder(new[]
                                                                                       {
                                                                                           new LayoutSortDirective
                                                                                           {
                                                                                               Name = "TotalAllocatedBytes",
                                                                                               SortOrder = SortOrder.Descending
                                                                                           },
                                                                                           new LayoutSortDirective
                                                                                           {
                                                                                               Name = "SourceFile",
                                                                                               SortOrder = SortOrder.Ascending
                                                                                           },
                                                                                           new LayoutSortDirective
                                                                                           {
                                                                                               Name = "Line",
                                                                                               SortOrder = SortOrder.Ascending
                                                                                           }
                                                                                       });

	    private readonly IModelDataStore _dataStore;
        /// <summary>
        /// Null until the first request; until then, a setting change does nothing.
        /// </summary>
        private TestName _lastSelectedTest;

        public LogSummarySynchroniser()
        {
            EventRouter.SubscribeTo<LogSummaryRequestedEvent>(e => refreshData(e.Test));
            // Passing the sort-order setting's Id narrows this subscription to that setting, so
            // only a sort change rebuilds the last test's summary.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => refreshData(_lastSelectedTest), default(EventSubscriptionThread), ServiceLocator.Get<ClientSettings>().LogSummarySortOrder.Id);
            _dataStore = ServiceLocator.Get<IModelDataStore>();
		}

        private void returnMessageResult(TestName testName, string message)
        {
            EventRouter.Publish(new LogSummaryProvidedEvent(testName, message));
        }

		private void refreshData(TestName testName)
		{
            if (testName == null)
                return;

		    // Remembered before the checks below, so a later sort change retries this test even if
		    // it has not run yet.
		    _lastSelectedTest = testName;

			ModelTest test = getTest(testName);
			if (test == null)
				return;

		    // Asks for tables only for components with a non-null structure. The callback may run
		    // later, so it captures test and testName.
		    test.ExecutionOutput.GetRdiDataProvider().RequestScopeTables(new RdiReadScopeTablesRequest(Guid.NewGuid(), test.ExecutionOutput.RdiStorageId, test.ExecutionOutput.RdiStructuresByComponent.Values.WhereNotNull().Select(s => s.ComponentMappingId).ToArray()), test.ExecutionOutput.ExecutedOnNode,
		                                                             rdiReadScopeTablesResponse =>
		                                                                 {
		                                                                     // A null or requeried response publishes an event
		                                                                     // with a null message and no rows.
		                                                                     if (rdiReadScopeTablesResponse == null || rdiReadScopeTablesResponse.ResultType == QueryResultType.Requeried)
		                                                                     {
                                                                                 returnMessageResult(testName, null);
		                                                                         return;
		                                                                     }
		                                                                     // A failed query sends its error message in place of
		                                                                     // rows.
		                                                                     if (rdiReadScopeTablesResponse.ResultType == QueryResultType.Failed)
		                                                                     {
                                                                                 returnMessageResult(testName, rdiReadScopeTablesResponse.ErrorMessage);
		                                                                         return;
		                                                                     }

		                                                                     provideLogSummary(test, rdiReadScopeTablesResponse.Result);
		                                                                 });
		}

	    /// <summary>
	    /// Returns null, so no summary is built, when the test has not run or has no runtime data
	    /// storage.
	    /// </summary>
	    private ModelTest getTest(TestName testName)
		{
			ModelTest test = _dataStore.GetTest(testName);
			if (!test.HasRun)
				return null;

			if (test.ExecutionOutput.RdiStorageId == null)
				return null;

			return test;
		}

		private void provideLogSummary(ModelTest test, RdiReadScopeTablesResponse response)
		{
			var rootRows = new List<TreeGridRow>();
            // The lookup below expects every component in the response to have a structure; a
            // missing one makes the indexer throw.
            Dictionary<int, RdiComponentStructure> structuresByComponent = test.ExecutionOutput.GetRdiStructuresByComponentMappingId();
			// Maps each row's own mapped scope ID to that row; the linking pass finds parents
			// here.
			var childToParentMap = new Dictionary<long, LogSummaryRow>();
			var allRows = new List<LogSummaryRow>();

            foreach (int componentMappingId in response.ScopeTableFileContentByComponentMappingId.Keys)
            {
                RdiComponentStructure structure = structuresByComponent[componentMappingId];

                // A component with no starting scopes produces no rows.
                if (structure.StartingScopes.Count == 0)
                    continue;

                var reader = new RdiScopeTableFileReader(response.ScopeTableFileContentByComponentMappingId[componentMappingId], structure);
			    foreach (var scopeEntry in reader.AllTableEntries)
			    {
			        long mappedScopeId = getMappedScopeId(scopeEntry.ScopeTransientId, structure.ComponentMappingId);
			        LogSummaryRow newRow = createLogSummaryRow(structure, scopeEntry.ScopeTransientId, mappedScopeId, structure.ComponentMappingId);
			        // A scope with no known starting source line gets no row.
			        if (newRow == null)
			            continue;

			        childToParentMap.Add(mappedScopeId, newRow);
			        allRows.Add(newRow);

			        newRow.IndexBytes = scopeEntry.TableEntry.IndexBytesAllocated;
			        newRow.DataBytes = scopeEntry.TableEntry.DataBytesAllocated;
			        newRow.AllocatedBytes = scopeEntry.TableEntry.TotalBytesAllocated;
			        // Overhead is whatever was allocated beyond the data bytes: 120 allocated with
			        // 100 data gives 20.
			        newRow.OverheadBytes = newRow.AllocatedBytes - newRow.DataBytes;
			    }
            }

            // Linking waits until every row exists, because a child may be read before its parent.
            // A non-root row's parent must have a row, or the dictionary lookup throws.
            foreach(LogSummaryRow row in allRows)
			{
			    var scope = row.ParentScope;
			    if (scope.IsNull)
			        rootRows.Add(row);
			    else
                    childToParentMap[row.ParentScopeMappedId].ChildRows.Add(row);
            }

            // Totals are filled in from each root down; the percentage pass depends on them.
            foreach (LogSummaryRow row in rootRows)
            {
                row.CalculateTotals();
            }

            // The denominator is the sum over all roots, so each row shows its share of all logged
            // allocation. For example, roots of 300 and 100 give 400, so a child of 50 shows
            // 12.5%.
            long highestTotalAllocatedBytes = rootRows.Sum(r => ((LogSummaryRow)r).TotalAllocatedBytes);
            foreach (LogSummaryRow row in rootRows)
            {
                row.CalculatePercentageOfTotal(highestTotalAllocatedBytes);
            }

		    // Sorting uses the saved sort-order setting, not DefaultDataSortOrder.
		    TreeGridRowCollection sortedList = new TreeGridRowCollection(TreeGridRow.SortRows(rootRows, ServiceLocator.Get<ClientSettings>().LogSummarySortOrder.Get().GetDataSortDirectives(typeof(LogSummaryRow))));

		    EventRouter.Publish(new LogSummaryProvidedEvent(test.TestName, sortedList));
		}

        private LogSummaryRow createLogSummaryRow(RdiComponentStructure rdiStructure, uint scopeTransientId, long mappedScopeId, int componentMappingId)
        {
            // The row ID is the mapped scope ID as text, which is distinct across components.
            var newRow = new LogSummaryRow(mappedScopeId.ToString());

            RdiScope scope = rdiStructure.StartingScopes.GetElementByTransientId(scopeTransientId);
            rdiStructure.EndingScopes.GetElementByTransientId(scopeTransientId);

            newRow.ParentScope = scope.ParentScopeId;
            newRow.ParentScopeMappedId = getMappedScopeId(scope.ParentScopeTransientId, componentMappingId);

            var sourceLine = _dataStore.CoverageDatabase.GetStartingSourceLineOfScope(scope.DurableId);

            if (!sourceLine.HasValue)
                return null;

            newRow.SourceFile = sourceLine.Value.Member.FilePath.MakeRelativeTo(sourceLine.Value.Member.Component.SnapshotComponent.ProjFilePath.Directory);
            newRow.Project = sourceLine.Value.Member.Component.SnapshotComponent.DteName;
            // LineIndex is zero-based; the displayed Line adds one, while DocumentLine keeps the
            // zero-based index.
            newRow.Line = sourceLine.Value.LineIndex + 1;
            newRow.DocumentLine = new ScopeLine(sourceLine.Value.Member.FilePath, sourceLine.Value.LineIndex);
            newRow.ScopeId = scope.DurableId;
            return newRow;
        }

        private long getMappedScopeId(uint scopeTransientId, int componentMappingId)
        {
            // Puts the component ID in the high 32 bits and the transient scope ID in the low 32,
            // so scopes from different components get different IDs. For example, component 2 and
            // scope 5 give 8589934597.
            long mappedScopeId = (long)componentMappingId << 32 | scopeTransientId;
            return mappedScopeId;
        }
    }
}
