/*
 * Keeps a tree-grid view of the processing queue in step with queue and task events, sending
 * either a full row set or incremental change sets to the window. Tasks are filtered by three hide
 * settings and an optional grid node, and any change to those settings rebuilds the filters and
 * refreshes. CreateUpdateEvent builds the full collection and stores it in _rows. Later events
 * edit _rows inside a change set and publish only the differences. _taskIdsExistingInQueue records
 * which tasks are queued, and separate request events for task and test text are answered with
 * matching provided events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;

namespace nCrunch.Client.UI.ProcessingQueue
{
    public class ProcessingQueueSynchroniser : DataAwareWindowSynchroniser
    {
        /// <summary>
        /// The numeric values are used directly as PrimaryImageIndex through getImage, so changing
        /// a value changes the image a row shows.
        /// </summary>
        public enum TaskImages
        {
            Unprocessed = 0,
            BeingProcessed = 2,
            Failed = 6,
            Complete = 9
        }

        protected override bool RequiresClientModelAligned => true;

        private readonly IModelDataStore _modelDataStore;
        /// <summary>
        /// This stays null until CreateUpdateEvent first builds a collection. Until then,
        /// synchroniseUsingChangeSet falls back to a full refresh instead of editing rows.
        /// </summary>
        private TreeGridRowCollection _rows;
        private List<ProcessingQueueUIFilter> _filters;
        /// <summary>
        /// A null value means no grid node filter, so tasks for any node pass.
        /// </summary>
        private GridNodeId _targetGridNode;

        /// <summary>
        /// Ids are added on TaskQueuedEvent, removed on TasksRemovedFromQueueEvent and cleared on
        /// SystemDisabledEvent. taskUpdated adds a row only for ids found here.
        /// </summary>
        private HashSet<Guid> _taskIdsExistingInQueue = new HashSet<Guid>();
        
        public ProcessingQueueSynchroniser(UIState uiState)
            : base(uiState)
        {
            _modelDataStore = ServiceLocator.Get<IModelDataStore>();
            var clientSettings = ServiceLocator.Get<ClientSettings>();

            EventRouter.SubscribeTo<SystemEnabledEvent>(systemEnabled);
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);

            EventRouter.SubscribeTo<TaskQueuedEvent>(taskQueued);
            EventRouter.SubscribeTo<TasksRemovedFromQueueEvent>(tasksUnqueued);
            
            EventRouter.SubscribeTo<TaskStateChangedEvent>(taskStateChanged);
            EventRouter.SubscribeTo<TaskAbortedEvent>(taskAborted);
            
            // The three hide settings share one handler that rebuilds the filter list. A sort
            // order change only refreshes, because GetDataSortOrder re-reads the setting on every
            // build.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => filtersHaveChanged(), clientSettings.ProcessingQueueHidePending.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => filtersHaveChanged(), clientSettings.ProcessingQueueHideProcessing.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => filtersHaveChanged(), clientSettings.ProcessingQueueHideCompleted.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => gridNodeFilterChanged(), clientSettings.ProcessingQueueGridNodeFilter.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => RefreshData(), clientSettings.ProcessingQueueSortOrder.Id);

            EventRouter.SubscribeTo<ProcessingQueueTaskTextRequestedEvent>(processingTaskTextRequested);
            EventRouter.SubscribeTo<ProcessingQueueTestTextRequestedEvent>(testTextRequested);

            // Reading the settings here ensures that _filters is non-null before taskPassesFilter
            // can run from any event.
            adjustFilters();
            applyGridNodeFilter();
        }

        private void systemEnabled(SystemEnabledEvent e)
        {
            adjustFilters();
            applyGridNodeFilter();
        }

        private void applyGridNodeFilter()
        {
            var gridNodeSetting = ServiceLocator.Get<ClientSettings>().ProcessingQueueGridNodeFilter;
            _targetGridNode = gridNodeSetting.Get();
        }

        private void systemDisabled(SystemDisabledEvent e)
        {
            // Only the id set is cleared; rows in _rows are left as they are.
            _taskIdsExistingInQueue.Clear();
        }
        
        private void filtersHaveChanged()
        {
            adjustFilters();
            RefreshData();
        }

        private void gridNodeFilterChanged()
        {
            applyGridNodeFilter();
            RefreshData();
        }

        private void adjustFilters()
        {
            var clientSettings = ServiceLocator.Get<ClientSettings>();

            // A new list replaces the old one each time, so turning a hide setting off drops its
            // filter.
            _filters = new List<ProcessingQueueUIFilter>();

            if (clientSettings.ProcessingQueueHidePending.Get())
                _filters.Add(new ProcessingQueueUIFilter.HidePendingTasks());

            if (clientSettings.ProcessingQueueHideProcessing.Get())
                _filters.Add(new ProcessingQueueUIFilter.HideProcessingTasks());
            
            if (clientSettings.ProcessingQueueHideCompleted.Get())
                _filters.Add(new ProcessingQueueUIFilter.HideCompletedTasks());
        }

        private void taskAborted(TaskAbortedEvent e)
        {
            taskUpdated(e.Task);
        }

        private void taskStateChanged(TaskStateChangedEvent e)
        {
            taskUpdated(e.Task);
        }

        private void taskUpdated(LocalProcessingTask task)
        {
            // The row edit is handed to QueuedActionHandler as a core action with isLowPriority
            // false, instead of being run directly inside the event handler.
            QueuedActionHandler.QueueCoreAction(() =>
            {
                synchroniseUsingChangeSet(() =>
                {
                    if (taskPassesFilter(task))
                    {
                        // A task that passes the filter gets a row only if it is still recorded as
                        // queued. This keeps a state change that arrives after tasksUnqueued from
                        // bringing its row back.
                        if (_taskIdsExistingInQueue.Contains(task.TaskId))
                        {
                            addOrUpdateTaskRow(task, _rows);
                        }
                    }
                    else
                    {
                        // A task that no longer passes, for example a completed task with
                        // HideCompleted on, loses its row. RemoveRow is called only when the row
                        // is present.
                        var taskId = task.TaskId.ToString();
                        if (_rows.GetRowById(taskId) != null)
                        {
                            _rows.RemoveRow(taskId);
                        }
                    }
                });
            }, isLowPriority: false);
        }

        private void taskQueued(TaskQueuedEvent e)
        {
            // The id is recorded before the filter check. A task hidden now can therefore appear
            // later, through taskUpdated, once a state change lets it pass.
            _taskIdsExistingInQueue.Add(e.Task.TaskId);

            synchroniseUsingChangeSet(() =>
            {
                if (taskPassesFilter(e.Task))
                {
                    addOrUpdateTaskRow(e.Task, _rows);
                }
            });
        }

        private void tasksUnqueued(TasksRemovedFromQueueEvent e)
        {
            // Ids are dropped even for tasks that were filtered out and never had a row.
            foreach (var task in e.TasksUnqueued)
                _taskIdsExistingInQueue.Remove(task.TaskId);

            synchroniseUsingChangeSet(() =>
            {
                foreach (var task in e.TasksUnqueued)
                {
                    var taskId = task.TaskId.ToString();
                    if (_rows.GetRowById(taskId) != null)
                    {
                        _rows.RemoveRow(taskId);
                    }
                }
            });
        }

        /// <summary>
        /// Nothing happens while the window is closed. If _rows was never built, RefreshData is
        /// called and the action is skipped. Otherwise the action's edits are gathered into one
        /// change set, and an empty set publishes nothing.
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

            // The current sort order is passed so that the change set is built against the order
            // the grid displays.
            _rows.StartBuildingChangeSet(GetDataSortOrder());
            synchronisationAction();
            var changes = _rows.StopBuildingChangeSet();
            if (changes.Changes.Count == 0)
                return;

            var statusUpdate = new ProcessingQueueUpdatedEvent(changes);
            EventRouter.Publish(ServiceLocator.Get<IEventPreserializer>().PreserializeEventForPrimaryLane(statusUpdate));
        }
        
        private IList<DataSortDirective> GetDataSortOrder()
        {
            return ServiceLocator.Get<ClientSettings>().ProcessingQueueSortOrder.Get().GetDataSortDirectives(typeof (QueueTaskRow));
        }

        private void processingTaskTextRequested(ProcessingQueueTaskTextRequestedEvent e)
        {
            var task = ServiceLocator.Get<IProcessingQueue>().Tasks.FirstOrDefault(t => t.TaskId == e.TaskId);

            // An unknown task id still gets a reply, with empty text, so every request is
            // answered.
            EventRouter.Publish(new ProcessingQueueTaskTextProvidedEvent(e.TaskId, task == null ? string.Empty : task.LoggedText.ToString()));
        }

        private void testTextRequested(ProcessingQueueTestTextRequestedEvent e)
        {
            var test = _modelDataStore.GetTest(e.Test);

            // Empty text is sent when the test is missing from the model store or has no execution
            // output.
            EventRouter.Publish(new ProcessingQueueTestTextProvidedEvent(e.Test, test == null || test.ExecutionOutput == null ? string.Empty : test.ExecutionOutput.TraceOutput.GetText()));
        }

        /// <summary>
        /// The grid node is checked first, then every hide filter must include the task. With no
        /// filters and no node set, every task passes.
        /// </summary>
        private bool taskPassesFilter(LocalProcessingTask task)
        {
            if (_targetGridNode != null && task.GridNodeToExecuteOn != _targetGridNode)
                return false;

            foreach (var filter in _filters)
            {
                if (!filter.TaskIsIncluded(task))
                    return false;
            }

            return true;
        }

        protected override RoutedEvent CreateUpdateEvent()
        {
            var tasks = ServiceLocator.Get<IProcessingQueue>().Tasks;

            var rows = new TreeGridRowCollection();
            rows.StartBuildingNewCollection(GetDataSortOrder());

            // A fresh collection is filled and then assigned to _rows, so later change sets are
            // measured against this snapshot.
            foreach (var task in tasks.Where(taskPassesFilter))
                addOrUpdateTaskRow(task, rows);

            _rows = rows;
            return ServiceLocator.Get<IEventPreserializer>().PreserializeEventForPrimaryLane(new ProcessingQueueUpdatedEvent(_rows));
        }

        /// <summary>
        /// Builds the row for a task, keyed by its task id string, and replaces any existing row
        /// with that id. For test tasks, a child row per known test is added after the parent.
        /// </summary>
        private void addOrUpdateTaskRow(LocalProcessingTask task, TreeGridRowCollection rows)
        {
            var row = new QueueTaskRow(task.TaskId.ToString())
            {
                ProcessingTime = task.ProcessingTime.FormatToString(),
                ExpectedProcessingTime = task.ExpectedExecutionTime.FormatToString(),
                Status = mapStatus(task),
                PrimaryImageIndex = mapTaskImageStatus(task.State),
                Priority = task.Priority,
                InclusivelyUsedResources = getVisibleUsedResources(task.ResourcesUsed.InclusivelyUsedResources),
                ExclusivelyUsedResources = getVisibleUsedResources(task.ResourcesUsed.ExclusivelyUsedResources),
                RequiredCapabilities = task.RequiredCapabilities.Values.JoinAsStrings(", ")
            };

            row.GridNode = task.GridNodeToExecuteOn == null ? null : task.GridNodeToExecuteOn.ToString();
            row.TaskId = task.TaskId;
            row.CanBeKilled = (task is LocalTestExecutionTask) && task.IsBeingProcessed;
            row.PlannedProcessingNode = task.PlannedProcessingLane.ToStringWithNullTolerance();
            row.ThreadCount = (int)task.ThreadCount;
            // A negative lane id means no fixed lane and is shown as "(any)".
            row.Lane = task.LaneId >= 0 ? task.LaneId.ToString() : "(any)";
            row.AssignedCpuCores = buildCoreRange(task.AssignedCores);

            if (task.ProcessId != null)
                row.ProcessId = task.ProcessId.ToString();

            if (task is LocalBuildTask)
                mapBuildTask(row, task);
            else if (task is LocalTestExecutionTask)
                mapTestTask(row, (LocalTestExecutionTask) task);
            else if (task is LocalAnalysisTask)
                mapAnalysisTask(row, task);

            rows.AddOrReplaceRow(row);

            if (task is LocalTestExecutionTask)
                createTestRows(row, (LocalTestExecutionTask) task, rows);
        }

        /// <summary>
        /// Contiguous cores collapse to a range. For example, {3,1,2} gives max 3 and min 1, and
        /// 3-1+1 equals the length 3, so the result is "1-3". For {1,3,4}, 4-1+1 is 4, not 3, so it
        /// gives "1,3,4".
        /// </summary>
        private string buildCoreRange(int[] cores)
        {
            if (cores == null || cores.Length == 0)
                return string.Empty;

            if (cores.Length == 1)
                return cores[0].ToString();

            var highest = cores.Max();
            var lowest = cores.Min();

            if (highest - lowest + 1 == cores.Length && cores.All(c => c >= lowest && c <= highest))
                return lowest + "-" + highest;

            return cores.JoinAsStrings(",");
        }

        private string getVisibleUsedResources(string[] usedResources)
        {
            // Resources whose names start with "!" are left out of the displayed list.
            return string.Join(", ", usedResources.Where(r => !r.StartsWith("!")).ToArray());
        }
        
        /// <summary>
        /// Both BeingProcessed states share an image but have different text here. A state not
        /// listed throws ApplicationException.
        /// </summary>
        private static string mapStatus(LocalProcessingTask task)
        {
            switch (task.State)
            {
                case TaskState.BeingProcessed: return "Processing";
                case TaskState.BeingProcessedButOutOfDate: return "Reprocessing";
                case TaskState.ProcessingFailed: return "Failure";
                case TaskState.ProcessingSucceeded: return "Complete";
                case TaskState.Unprocessed: return "Pending";
            }

            throw new ApplicationException("Unable to map state: " + task.State);
        }

        private int mapTaskImageStatus(TaskState state)
        {
            switch (state)
            {
                case TaskState.BeingProcessed: return getImage(TaskImages.BeingProcessed);
                case TaskState.BeingProcessedButOutOfDate: return getImage(TaskImages.BeingProcessed);
                case TaskState.ProcessingFailed: return getImage(TaskImages.Failed);
                case TaskState.ProcessingSucceeded: return getImage(TaskImages.Complete);
                case TaskState.Unprocessed: return getImage(TaskImages.Unprocessed);
            }

            throw new ApplicationException("Unable to map state: " + state);
        }

        /// <summary>
        /// The ModelTestStatus value itself is used as the image index.
        /// </summary>
        private int mapTestImageStatus(ModelTestStatus status)
        {
            return (int)status;
        }

        private int getImage(TaskImages image)
        {
            return (int)image;
        }

        private void mapBuildTask(QueueTaskRow row, LocalProcessingTask task)
        {
            row.Task = "Build Assembly";
            row.Target = new FormattedText(getTargetComponentName(task));
        }

        private static string getTargetComponentName(LocalProcessingTask task)
        {
            // When a framework is visible, it is appended in angle brackets, as "Name
            // <framework>".
            if (task.TargetComponent.VisibleTargetFramework == null)
                return task.TargetComponent.DteName;

            return task.TargetComponent.DteName + " <" + task.TargetComponent.VisibleTargetFramework + ">";
        }

        private void mapAnalysisTask(QueueTaskRow row, LocalProcessingTask task)
        {
            row.Task = "Analyse Assembly";
            row.Target = new FormattedText(getTargetComponentName(task));
        }
        
        private void mapTestTask(QueueTaskRow row, LocalTestExecutionTask task)
        {
            // The noun is pluralised unless the count is one. A count of 1 gives "Run 1 Test", and
            // 3 gives "Run 3 Tests".
            row.Task = "Run " + task.TestCount + " Test" + (task.TestCount == 1 ? "" : "s");
            row.Target = new FormattedText(getTargetComponentName(task));
        }

        private void createTestRows(QueueTaskRow row, LocalTestExecutionTask task, TreeGridRowCollection rows)
        {
            foreach (var testId in task.TestIdsToExecute)
            {
                var test = _modelDataStore.GetTest(testId);

                // Tests that the model store cannot find are skipped, so a task can show fewer
                // child rows than TestCount.
                if (test == null)
                    continue;

                rows.AddOrReplaceRow(createTestGridRow(test, row));
            }
        }
        
        private QueueTestRow createTestGridRow(ModelTest test, QueueTaskRow parent)
        {
            // "N/A" is used for both the expected and the actual time when the test has no
            // execution output.
            var processingTime = test.ExecutionOutput == null ? "N/A" : test.ExecutionOutput.ExecutionTime.FormatToString();
            var simplifiedTest = new SimplifiedTest(test);

            // The id joins the test's unique id and the parent task id with a NUL character, so
            // the same test under two task rows gets distinct row ids.
            return new QueueTestRow(test.TestName.UniqueId + "\0" + parent.Id, simplifiedTest)
            {
                Status = mapModelTestStatus(simplifiedTest.Status),
                ExpectedProcessingTime = processingTime,
                ProcessingTime = processingTime,
                Target = test.FriendlyDisplayName,
                PrimaryImageIndex = mapTestImageStatus(simplifiedTest.Status),
                RequiredCapabilities = test.DiscoveryData.RequiredCapabilities.Values.JoinAsStrings(", "),
                Parent = parent,
                DuplicatedDimension = test.TestName.DuplicatedDimension
            };
        }

        /// <summary>
        /// All three running statuses show as "Running", and out-of-date results are marked with a
        /// question mark. An unlisted status throws ApplicationException.
        /// </summary>
        private string mapModelTestStatus(ModelTestStatus testStatus)
        {
            switch (testStatus)
            {
                case ModelTestStatus.Fail: return "Failed";
                case ModelTestStatus.FailAndOutOfDate: return "Failing?";
                case ModelTestStatus.FailAndRunning:
                case ModelTestStatus.PassAndRunning:
                case ModelTestStatus.RunningForFirstTime: return "Running";
                case ModelTestStatus.Ignored: return "Ignored";
                case ModelTestStatus.NotRun: return "Pending";
                case ModelTestStatus.Pass: return "Passed";
                case ModelTestStatus.PassAndOutOfDate: return "Passing?";
            }

            throw new ApplicationException("Unable to map test status: " + testStatus);
        }
    }
}
