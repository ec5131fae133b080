/*
 * Keeps the processing queue window in step with the local task queue: queue, unqueue and
 * state-change events, plus filter events, each trigger RefreshData, and CreateUpdateEvent
 * rebuilds every row from the current task list. Tasks pass through FilterTask, are sorted, and
 * become top-level rows, with test execution tasks gaining one child row per known test. Expanded
 * state is carried between rebuilds through _localExpandedRows, matched by row id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using NCrunch.VSAddIn.UI.ProcessingQueue;
using nCrunch.Client.Model;
using nCrunch.Client.Processing;
using nCrunch.Core.Grid;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
	public partial class ProcessingQueueSynchroniser : DataAwareWindowSynchroniser<ProcessingQueueWindow>
	{
		/// <summary>
		/// Active filters keyed by id; a task is shown only if every one returns true. Add throws
		/// on a duplicate id, while removing an unknown id is silently ignored.
		/// </summary>
		private readonly IDictionary<string, Func<LocalProcessingTask, bool>> _filters = new Dictionary<string, Func<LocalProcessingTask, bool>>();
		private readonly IUIDataStore _uiDataStore;
		private ExpandedRowCollection _localExpandedRows;
		/// <summary>
		/// Null means tasks for any grid node are shown.
		/// </summary>
		private GridNodeId _gridNodeFilter;

		public ProcessingQueueSynchroniser()
		{
			_uiDataStore = ServiceLocator.Get<IUIDataStore>();

            // Queue changes are handled on the UI thread, since each one rebuilds the grid.
            EventRouter.SubscribeTo<TaskQueuedEvent>(OnTaskQueuedEvent, EventSubscriptionThread.UI, null, 300);
            EventRouter.SubscribeTo<TasksUnqueuedEvent>(OnTasksUnqueuedEvent, EventSubscriptionThread.UI, null, 300);
            EventRouter.SubscribeTo<TaskStateChangedEvent>(OnTaskStateChangedEvent, EventSubscriptionThread.UI, null, 300);

			EventRouter.SubscribeTo<ProcessingQueueUIFilterAddedEvent>(OnFilterAddedEvent);
			EventRouter.SubscribeTo<ProcessingQueueUIFilterRemovedEvent>(OnFilterRemovedEvent);
			EventRouter.SubscribeTo<ProcessingQueueUIGridNodeFilterSetEvent>(OnGridNodeFilterSetEvent);
		}

		private void OnGridNodeFilterSetEvent(ProcessingQueueUIGridNodeFilterSetEvent obj)
		{
			_gridNodeFilter = obj.GridNodeId;
			RefreshData();
		}

		private void OnFilterRemovedEvent(ProcessingQueueUIFilterRemovedEvent obj)
		{
			_filters.Remove(obj.Id);
			RefreshData();
		}

		private void OnFilterAddedEvent(ProcessingQueueUIFilterAddedEvent obj)
		{
			_filters.Add(obj.Id, obj.Filter);
			RefreshData();
		}

		private bool FilterTask(LocalProcessingTask task)
		{
			// The grid node check runs first; with no filters registered, every task on the
			// selected node (or any node) passes.
			if (_gridNodeFilter != null && task.GridNodeToExecuteOn != _gridNodeFilter)
				return false;

			foreach (var filter in _filters.Values)
			{
				if (!filter(task))
					return false;
			}

			return true;
		}

		protected override RoutedEvent CreateUpdateEvent()
		{
			// The result holds two views: rows is flat and also holds test child rows, while
			// topLevelRows holds only task rows and drives the tree.
			var tasks = ServiceLocator.Get<IProcessingQueue>().Tasks;
			var rows = new List<QueueTaskRow>();
			var topLevelRows = new List<TreeGridRow>();

			var filteredTasks = tasks.Where(FilterTask);

			// Groups tasks by concrete type name, then by descending priority; for example,
			// priorities 5 and 2 give keys -5 and -2, so 5 comes first.
			var sortedTasks = filteredTasks.OrderBy(t => t.GetType().Name).ThenBy(t => t.Priority * -1);

			foreach (var task in sortedTasks)
			{
				// The row id is the task id, which lets expansion state from the previous rebuild
				// be found again below.
				var row = new QueueTaskRow(task.TaskId.ToString());

				rows.Add(row);
				topLevelRows.Add(row);

				row.ProcessingTime = task.ProcessingTime.FormatToString();
				row.ExpectedProcessingTime = task.ExpectedExecutionTime.FormatToString();
				row.Status = GetStatusString(task);
				row.PrimaryImageIndex = GetImageId(task.State);
				row.Priority = task.Priority;
				row.SetLoggedText(task.LoggedText);
				row.InclusivelyUsedResources = ResourcesToString(task.ResourcesUsed.InclusivelyUsedResources);
				row.ExclusivelyUsedResources = ResourcesToString(task.ResourcesUsed.ExclusivelyUsedResources);
				row.RequiredCapabilities = task.RequiredCapabilities.Capabilities.JoinAsStrings(", ");
                row.GridNode = task.GridNodeToExecuteOn == null ? null : task.GridNodeToExecuteOn.ToString();

				// Only running test execution tasks expose their TaskId on the row.
				if (task.IsBeingProcessed && task is LocalTestExecutionTask)
					row.TaskId = task.TaskId;

				// Null on the first rebuild, so every row starts with its default expansion.
				if (_localExpandedRows != null)
				{
					var localExpandedRow = _localExpandedRows.GetRowById(row.Id);
					if (localExpandedRow != null)
						row.IsExpanded = localExpandedRow.IsExpanded;
				}

				if (task is LocalBuildTask)
					AddBuildTaskRow(row, task);
				else if (task is LocalTestExecutionTask)
					AddTestExecutionTaskRow(row, rows, task as LocalTestExecutionTask);
				else if (task is LocalAnalysisTask)
					AddAnalysisTaskRow(row, task);
			}

		    ExpandedRowCollection rootRows;

			// For the default status/priority sort, the order built above is kept; any other
			// column sort re-sorts only the top-level rows.
			if (SortByStatus())
				rootRows = new ExpandedRowCollection(topLevelRows);
			else
				rootRows = new ExpandedRowCollection(TreeGridRow.SortRows(topLevelRows, _dataSortOrder));

			// Stored so the next rebuild can restore which rows were expanded.
			_localExpandedRows = rootRows;

			return new ProcessingQueueGridUpdatedEvent(rows, rootRows);
		}

		/// <summary>
		/// True only when there are exactly two sort columns: Status ascending, then Priority
		/// descending.
		/// </summary>
		private bool SortByStatus()
		{
			{
				if (_dataSortOrder.Count == 2)
				    if (_dataSortOrder[0].Property.Name == "Status")
				        if (_dataSortOrder[0].SortOrder == SortOrder.Ascending)
				            if (_dataSortOrder[1].Property.Name == "Priority")
				                return _dataSortOrder[1].SortOrder == SortOrder.Descending;
			}
			return false;
		}

		private string ResourcesToString(string[] resources)
		{
            // Entries starting with "Local" are hidden; for example, {"LocalA", "B", "C"} gives
            // "B, C", and an array holding only Local entries gives an empty string.
            return string.Join(", ", resources.Where(s => !s.StartsWith("Local")).ToArray());
		}

		private static string GetStatusString(LocalProcessingTask task)
		{
			// Paused takes precedence over the task state; an unmapped state throws.
			if (task.IsPaused)
				return "Paused";

			switch (task.State)
			{
				case TaskState.Processing:
					return "Executing";
				case TaskState.WaitingToProcess:
					return "Queued";
				case TaskState.Aborted:
					return "Completed";
                case TaskState.AbortedUponUserRequest:
                    return "Completed";
				case TaskState.Completed:
					return "Queued";
			}

			throw new ApplicationException("Not implemented: " + task.State);
		}

		private int GetImageId(TaskState state)
		{
			switch (state)
			{
				case TaskState.Processing:
					return GetImageId(ProcessingQueueIcon.PassAndRunning);
				case TaskState.WaitingToProcess:
					return GetImageId(ProcessingQueueIcon.PassAndRunning);
				case TaskState.Aborted:
					return GetImageId(ProcessingQueueIcon.Fail);
                case TaskState.AbortedUponUserRequest:
                    return GetImageId(ProcessingQueueIcon.Ignored);
                case TaskState.Completed:
					return GetImageId(ProcessingQueueIcon.NotRun);
			}

			throw new ApplicationException("Not implemented: " + state);
		}

		private int GetImageId(UITestStatus uiTestStatus)
		{
			return (int) uiTestStatus;
		}

		/// <summary>
		/// The enum's numeric value is used directly as the image list index.
		/// </summary>
		private int GetImageId(ProcessingQueueIcon icon)
		{
			return (int) icon;
		}

		private void AddBuildTaskRow(QueueTaskRow row, LocalProcessingTask localBuildTask)
		{
			row.Task = "Build Component";
			row.Target = localBuildTask.TargetComponent.DteName;
		}

		private void AddAnalysisTaskRow(QueueTaskRow row, LocalProcessingTask localAnalysisTask)
		{
			row.Task = "Analyse Tests";
			row.Target = localAnalysisTask.TargetComponent.DteName;
		}

		private void AddTestExecutionTaskRow(QueueTaskRow row, IList<QueueTaskRow> rows, LocalTestExecutionTask localTestExecutionTask)
		{
			// The label counts TestsToExecute; for example, 1 gives "Execute 1 Test" and 3 gives
			// "Execute 3 Tests".
			row.Task = "Execute " + localTestExecutionTask.TestsToExecute.Count + " Test" + (localTestExecutionTask.TestsToExecute.Count == 1 ? "" : "s");
            row.Target = localTestExecutionTask.TargetComponent.DteName;

			foreach (var testId in localTestExecutionTask.TestIdsToExecute)
			{
				var test = _uiDataStore.GetTest(testId);

				// Tests unknown to the UI data store are skipped, so there can be fewer child rows
				// than the label's count.
				if (test == null)
					continue;

				rows.Add(AddTestRow(test, row));
			}
		}

		private QueueTaskRow AddTestRow(UITest test, QueueTaskRow parentRow)
		{
			// Tests with no execution output show "0"; the same value fills both the expected and
			// actual time columns.
			var processingTime = test.ExecutionOutput == null ? "0" : test.ExecutionOutput.ExecutionTime.FormatToString();

            // Appending the parent id keeps ids unique when the same test appears under more than
            // one task.
            var testRow = new QueueTestRow(test.TestName.UniqueId + "_" + parentRow.Id, test.TestName)
            	{
					Status = GetTestStatusString(TestStatusMapper.GetStatus(test)), 
					ExpectedProcessingTime = processingTime,
					ProcessingTime = processingTime,
					Target = test.TestName.ShortTestName,
					PrimaryImageIndex = GetImageId(TestStatusMapper.GetStatus(test)), 
                    RequiredCapabilities = test.DiscoveryData.RequiredCapabilities.Capabilities.JoinAsStrings(", "),
                 };

		    parentRow.AddChild(testRow);

			return testRow;
		}

		private string GetTestStatusString(UITestStatus testStatus)
		{
			switch (testStatus)
			{
				case UITestStatus.Fail:
					return "Failed";
				case UITestStatus.FailAndOutOfDate:
					return "Re-executing";
				case UITestStatus.RunningForFirstTime:
				case UITestStatus.FailAndRunning:
			    case UITestStatus.PassAndRunning:
				    return "Executing";
				case UITestStatus.Ignored:
					return "Ignored";
				case UITestStatus.NotRun:
					return "Queued";
				case UITestStatus.Pass:
					return "OK";
				case UITestStatus.PassAndOutOfDate:
					return "Re-executing";
			}

			throw new ApplicationException("Not implemented: " + testStatus);
		}

		/// <summary>
		/// Each queue event rebuilds the whole view instead of patching single rows.
		/// </summary>
		private void OnTaskQueuedEvent(TaskQueuedEvent obj)
		{
			RefreshData();
		}

		private void OnTasksUnqueuedEvent(TasksUnqueuedEvent obj)
		{
			RefreshData();
		}
		
		private void OnTaskStateChangedEvent(TaskStateChangedEvent obj)
		{
			RefreshData();
		}
	}
}
