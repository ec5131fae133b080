/*
 * Keeps the execution steps tree in step with the selected test. It remembers the test from each
 * request event and rebuilds the tree on that request, on a sort order event, or when the sort
 * order setting changes. Each rebuild looks the test up in the model store, builds rows with
 * PerformanceTreeBuilder, sets relative durations and sort order, and publishes the result as a
 * TestPerfDataProvidedEvent. Missing or unrun tests, and tests with no recorded steps, get an
 * empty row collection instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Model.PerformanceTracking
{
	public class PerformanceTreeSynchroniser
	{
		private TestName _selectedTest;

		/// <summary>
		/// Sorts by start time, with stop time breaking ties.
		/// </summary>
		public static readonly IList<DataSortDirective> DefaultDataSortOrder = new[]
		{
			new DataSortDirective(typeof(TestPerfDataRow).GetProperty(nameof(TestPerfDataRow.StartedAt)), SortOrder.Ascending),
			new DataSortDirective(typeof(TestPerfDataRow).GetProperty(nameof(TestPerfDataRow.StoppedAt)), SortOrder.Ascending)
		};

		public PerformanceTreeSynchroniser()
		{
			EventRouter.SubscribeTo<TestPerfDataRequestedEvent>(testPerfDataRequested);
			EventRouter.SubscribeTo<PerformanceTreeSortOrderChangedEvent>(sortOrderChanged);
			// The setting id limits this subscription to changes of the sort order setting.
			EventRouter.SubscribeTo<SettingValueChangedEvent>(_=>updateUI(), default(EventSubscriptionThread), ServiceLocator.Get<ClientSettings>().TestsWindowExecutionStepsTreeSortOrder.Id);
		}

		private void sortOrderChanged(PerformanceTreeSortOrderChangedEvent e)
		{
			updateUI();
		}

		private void testPerfDataRequested(TestPerfDataRequestedEvent e)
		{
			_selectedTest = e.Test;
			updateUI();
		}

		private void updateUI()
		{
			// Nothing is published until a test has been requested.
			if (_selectedTest == null)
				return;

			var test = ServiceLocator.Get<IModelDataStore>().GetTest(_selectedTest);

			if (test == null || !test.HasRun)
			{
				EventRouter.Publish(new TestPerfDataProvidedEvent(_selectedTest, new TreeGridRowCollection()));
				return;
			}

			var perfTracker = test.ExecutionOutput.PerfTracker;

			if (perfTracker.RootActivity.Children.Count == 0)
			{
				EventRouter.Publish(new TestPerfDataProvidedEvent(test.TestName, new TreeGridRowCollection()));
				return;
			}

			var treeBuilder = new PerformanceTreeBuilder();

			var rootRow = treeBuilder.CreateRootRow(perfTracker, test.LongDisplayName);
			rootRow.IsExpanded = true;

			var dataSet = new TreeGridRowCollection(new List<TreeGridRow> { rootRow });

			// The longest duration over all rows, in whole milliseconds, is given to every row as
			// the scale for its relative Duration.
			var overallDuration = (uint)dataSet.AllRows.Cast<TestPerfDataRow>().Max(r => r.DurationTimeSpan).TotalMilliseconds;
			dataSet.AllRows.Cast<TestPerfDataRow>().Do(r => r.OverallMaximumExecutionTime = overallDuration);
			// Only the expanded rows are sorted, using the directives from the sort order setting.
			TreeGridRow.SortRows(dataSet.ExpandedRows, ServiceLocator.Get<ClientSettings>().TestsWindowExecutionStepsTreeSortOrder.Get().GetDataSortDirectives(typeof(TestPerfDataRow)));
			EventRouter.Publish(new TestPerfDataProvidedEvent(test.TestName, dataSet));
		}
	}
}
