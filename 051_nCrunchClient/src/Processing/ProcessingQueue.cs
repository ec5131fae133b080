/*
 * Keeps a priority-ordered queue of local processing tasks and hands them either to worker threads
 * started on this machine or to grid node lanes that ask for work. Tasks enter through QueueTasks,
 * where an entry with an equal comparison hash is reused and dependencies are raised to the
 * dependent task's priority. checkForTasksToLaunch runs on many routed events and setting changes
 * and repeatedly picks the highest-priority task whose state, node, capabilities, filter,
 * dependencies, thread budget and resource locks allow it. A multi-thread task that cannot fit yet
 * is given a planned lane instead, which holds capacity for it. Completion comes back as a private
 * event that updates the shared local, total and time-critical thread counters and schedules
 * another launch check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Grid;
using nCrunch.Client.Logging;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Settings;
using nCrunch.Common.Threading;
using nCrunch.Compiler.CapacityAllocation;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.TestExecution;

namespace nCrunch.Client.Processing
{
	public class ProcessingQueue : IProcessingQueue, IBackgroundTaskProcessor
	{
		/// <summary>
		/// Ordered by descending Priority, because every insert goes through
		/// addTaskConsideringPriority. Tasks stay here while they are processed and afterwards,
		/// until RemoveTasks takes them out.
		/// </summary>
		private readonly List<LocalProcessingTask> _tasksInPriorityOrder = new List<LocalProcessingTask>();
		/// <summary>
		/// Holds tasks running locally or on the grid. _localTasksInProgress holds only the local
		/// ones and is the source of getResourcesAlreadyInUseLocally.
		/// </summary>
		private readonly List<LocalProcessingTask> _allTasksInProgress = new List<LocalProcessingTask>();
		private readonly List<LocalProcessingTask> _localTasksInProgress = new List<LocalProcessingTask>();
		private readonly TimeCriticalTaskCalculator _timeCriticalTaskCalculator;
		private readonly IGridClient _gridClient;
		/// <summary>
		/// Cached results of GetDependenciesForTask. clearDependencyCacheForAllTasks empties it
		/// whenever tasks are queued or removed.
		/// </summary>
		private readonly IDictionary<TaskDependencyStateCacheKey,TaskDependencyState> _taskDependencyCache = new Dictionary<TaskDependencyStateCacheKey, TaskDependencyState>();
		/// <summary>
		/// Lets a requeued task with an equal hash update the entry already in the queue instead of
		/// adding a second one.
		/// </summary>
		private readonly IDictionary<ulong,LocalProcessingTask> _tasksByComparisonHash = new Dictionary<ulong, LocalProcessingTask>();
		/// <summary>
		/// Guards the thread counters and _reservedCapacity during launch checks and capacity
		/// reservation.
		/// </summary>
		private readonly object _lockHandle = new object();

		private bool _isActive;
		private bool _dteIsBuilding;
		private bool _isLocalProcessingAllowed;
		/// <summary>
		/// Cached setting value. Null makes MaxProcessingThreads read the setting again on its next
		/// access.
		/// </summary>
		private int? _maxNumberOfProcessingThreads;
		/// <summary>
		/// Threads reserved through TryReserveCapacity. Launch checks count them as active local
		/// threads.
		/// </summary>
		private int _reservedCapacity;
		/// <summary>
		/// When set, TaskPriorityChanged hands tasks to this batch instead of reordering them at
		/// once.
		/// </summary>
		private QueueTaskPriorityBatchUpdate _priorityBatchUpdate;
		private TaskLogListener _taskLogListener;
		/// <summary>
		/// The local counters cover threads started here. The total counters also include grid
		/// work. The time-critical counters are subsets of the matching processing counters.
		/// </summary>
		private int _localQueueProcessingThreadsActive;
		private int _totalProcessingThreadsActive;
		private int _localTimeCriticalThreadsActive;
		private int _totalTimeCriticalThreadsActive;
		private CpuCoreAllocator _coreAllocator;

		public ProcessingQueue()
		{
			_timeCriticalTaskCalculator = new TimeCriticalTaskCalculator();
			_gridClient = ServiceLocator.Get<IGridClient>();
			_coreAllocator = ServiceLocator.Get<CpuCoreAllocator>();
			_taskLogListener = new TaskLogListener();

			// Every event or setting change that could alter what may be launched triggers a new
			// launch check.
			EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
			EventRouter.SubscribeTo<TaskInternalProcessingComplete>(taskInternalProcessingComplete);
			EventRouter.SubscribeTo<TaskAbortedEvent>(e => checkForTasksToLaunch());

            EventRouter.SubscribeTo<ProcessingQueueWorkStatusChangedEvent>(e => checkForTasksToLaunch());

			EventRouter.SubscribeTo<DteBuildStartedEvent>(e => _dteIsBuilding = true);
			EventRouter.SubscribeTo<DteBuildFinishedEvent>(dteBuildFinished);

			EventRouter.SubscribeTo<TaskProcessIdAssignedEvent>(taskProcessIdAssigned);

			EventRouter.SubscribeTo<SettingValueChangedEvent>(e => maxNumberOfProcessingThreadsChanged(), ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Id);
			EventRouter.SubscribeTo<SettingValueChangedEvent>(e => checkForTasksToLaunch(), ServiceLocator.Get<ClientSettings>().AllowParallelTestExecution.Id);
			EventRouter.SubscribeTo<SettingValueChangedEvent>(e => checkForTasksToLaunch(), ServiceLocator.Get<CoreSettings>().Capabilities.Id);
			EventRouter.SubscribeTo<SettingValueChangedEvent>(e => checkForTasksToLaunch(), ServiceLocator.Get<ClientSettings>().FastLaneThreads.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => checkForTasksToLaunch(), ServiceLocator.Get<ClientSettings>().FastLaneThresholdInMilliseconds.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => checkForTasksToLaunch(), ServiceLocator.Get<ClientSettings>().TestFilter.Id);
		}

		private void taskProcessIdAssigned(TaskProcessIdAssignedEvent e)
		{
			// The process id is stored only on a task still in the queue. An unknown id is
			// ignored.
			var task = _tasksInPriorityOrder.FirstOrDefault(t => t.TaskId == e.TaskId);
			if (task != null)
			{
				task.ProcessId = e.ProcessId;
			}
		}

		private void dteBuildFinished(DteBuildFinishedEvent e)
		{
			_dteIsBuilding = false;
			checkForTasksToLaunch();
		}

		private void maxNumberOfProcessingThreadsChanged()
		{
			_maxNumberOfProcessingThreads = null;
			checkForTasksToLaunch();
		}

		public IList<LocalProcessingTask> GetTasksInProgress()
		{
			// Returns the internal list itself, so the caller sees later additions and removals.
			return _allTasksInProgress;
		}

		/// <summary>
		/// Checks only taskCanPotentiallyBeProcessed. Thread budget, execution planning and
		/// resource conflicts are not considered, so true does not mean a task can launch now.
		/// </summary>
		public bool UnprocessedWorkExists(QueueTaskSearchConditions taskSearchConditions)
		{
			foreach (var task in _tasksInPriorityOrder)
			{
				if (task.State == TaskState.Unprocessed && taskCanPotentiallyBeProcessed(task, taskSearchConditions))
					return true;
			}
			return false;
		}

		private void systemDisabled(SystemDisabledEvent disabledEvent)
		{
			// Empties the queue, which publishes TasksRemovedFromQueueEvent, and then resets every
			// counter and the cached thread limit. The queue stays inactive until Activate is
			// called.
			RemoveTasks(task => true);
            _allTasksInProgress.Clear();
		    _localTasksInProgress.Clear();

			_isActive = false;
			_maxNumberOfProcessingThreads = null;
			_reservedCapacity = 0;
			_localQueueProcessingThreadsActive = 0;
			_localTimeCriticalThreadsActive = 0;
			_totalTimeCriticalThreadsActive = 0;
			_totalProcessingThreadsActive = 0;
		}

		/// <summary>
		/// Grid counterpart of the decrements in taskInternalProcessingComplete. The local counters
		/// are left alone because grid tasks never add to them.
		/// </summary>
		public void MarkTaskAsNoLongerExecutingOnGrid(LocalProcessingTask task)
		{
			_allTasksInProgress.Remove(task);

			_totalProcessingThreadsActive -= (int) task.ThreadCount;

			if (task.IsTimeCritical)
				_totalTimeCriticalThreadsActive -= (int) task.ThreadCount;
		}

		public void Activate(bool adjustTaskPrioritisation)
		{
			if (adjustTaskPrioritisation)
			{
				// Iterates a copy, because adjustPrioritisationAroundTask removes and reinserts
				// entries in _tasksInPriorityOrder.
				foreach (var task in _tasksInPriorityOrder.ToArray())
					adjustPrioritisationAroundTask(task);
			}

			// Priorities are adjusted even when the queue is already active. A launch check runs
			// only on the change from inactive to active.
			if (_isActive)
				return;

			_isActive = true;
			checkForTasksToLaunch();
		}

		public void Deactivate()
		{
		    // Blocks new launches and grid fetches. Tasks already running are not touched.
		    _isActive = false;
		}

		/// <summary>
		/// Called for a grid node lane. It uses the same search as the local path, but never
		/// restricts to stretch targets, and the node supplies its own resources, capabilities and
		/// thread figures.
		/// </summary>
		public TaskFetchResult FetchTaskForGridProcessing(GridNodeLane nodeLane, ResourceUsageStamp resourcesInUseByGridNode, CapabilitySet nodeCapabilities, SelectorNode testFilter, int maxThreads, int availableThreads)
		{
			if (!_isActive)
				return TaskFetchResult.Null;

			Logger.LogLine("Checking for tasks that can be processed by Node: {0}", nodeLane);

			if (_tasksInPriorityOrder.Count == 0)
			{
				reportCapacityAvailable();
				return TaskFetchResult.Null;
			}

			var maxNonTimeCriticalThreadsAvailable = getMaxNonTimeCriticalThreadsAvailable(true);

			var taskFetchResult = getNextTaskToProcess(new QueueTaskSearchConditions(maxNonTimeCriticalThreadsAvailable, false, nodeLane, resourcesInUseByGridNode, nodeCapabilities, testFilter, maxThreads), availableThreads);

			if (taskFetchResult.IsNull)
			{
				reportCapacityAvailable();
				return taskFetchResult;
			}

			// The task stays Unprocessed but is marked as planned for this lane.
			// getNextTaskToProcess will then return it as a plan only for this lane, and execution
			// only where its thread needs fit.
			if (taskFetchResult.PlannedExecutionOnly)
			{
				Logger.LogLine("Planning multithread task {0} for execution on node lane {1}", taskFetchResult.Task, nodeLane.LaneId);

				taskFetchResult.Task.PlannedProcessingLane = nodeLane;
				EventRouter.Publish(new TaskStateChangedEvent(taskFetchResult.Task));

				return taskFetchResult;
			}

			var task = taskFetchResult.Task;

			// Runs before the thread counters are updated. Any split-off part is queued as its own
			// task.
			splitTaskIfNecessary(task, testFilter);

			Logger.LogLine("Assigning task {0} to node {1}", task, nodeLane);

			if (task.IsTrackedForPerformance)
				trackTaskDependencyPerformance(task, nodeLane.NodeId);

			_allTasksInProgress.Add(task);
			_totalProcessingThreadsActive += (int) task.ThreadCount;

			if (task.IsTimeCritical)
				_totalTimeCriticalThreadsActive += (int) task.ThreadCount;

		    task.State = TaskState.BeingProcessed;
            task.LaneId = nodeLane.LaneId;
            task.GridNodeToExecuteOn = nodeLane.NodeId;

			// Passing the executing lane clears a matching plan silently. A plan for another lane
			// is dropped and TaskPlanReassignedEvent is published.
			clearExistingTaskExecutionPlan(task, nodeLane);

			return new TaskFetchResult(task, false);
		}

		public void QueueTasks(IEnumerable<LocalProcessingTask> tasks)
		{
			var queuedTasks = new List<LocalProcessingTask>();
			foreach (var task in tasks)
				queuedTasks.Add(queueTaskReturningQueuedTask(task));

			// The dependency cache is cleared even while inactive, because queued tasks can change
			// dependency results.
			clearDependencyCacheForAllTasks();

			if (!_isActive)
				return;

			foreach (var queuedTask in queuedTasks)
				adjustPrioritisationAroundTask(queuedTask);

			// Every existing plan is dropped after new work arrives, so the next searches plan
			// again from the new priority order.
			foreach (var plannedTask in _tasksInPriorityOrder)
			{
				if (plannedTask.PlannedProcessingLane != null)
					clearExistingTaskExecutionPlan(plannedTask, null);
			}

			checkForTasksToLaunch();
		}

		public IDisposable PerformBatchUpdateOfTasks()
		{
			// While this object is the current batch, TaskPriorityChanged passes tasks to it
			// instead of reordering each one.
			_priorityBatchUpdate = new QueueTaskPriorityBatchUpdate(this);
			return _priorityBatchUpdate;
		}

		public void AdjustPriorityOfTasks(IEnumerable<LocalProcessingTask> tasks)
		{
		    foreach (var task in tasks)
		        adjustPriorityOfTask(task);
		}

	    private void adjustPriorityOfTask(LocalProcessingTask task)
		{
			// The task is removed before reinsertion so it is never listed twice. Its dependencies
			// are then raised to its new priority.
			_tasksInPriorityOrder.Remove(task);
			addTaskConsideringPriority(task);

			adjustPrioritisationAroundTask(task);
		}

		public void TaskPriorityChanged(LocalProcessingTask task)
		{
			if (_priorityBatchUpdate != null)
			{
				_priorityBatchUpdate.AddTaskToUpdate(task);
				return;
			}
			else
			{
				adjustPriorityOfTask(task);
			}
		}

		private void addTaskConsideringPriority(LocalProcessingTask task)
		{
		    // The comparer is reversed, so higher priorities come first. With priorities 9, 5, 2
		    // in the list, a task of priority 4 goes between 5 and 2.
		    var position = _tasksInPriorityOrder.FindInsertSlotInSortedList(task, Comparer<LocalProcessingTask>.Create((x,y)=>y.Priority.CompareTo(x.Priority)));

		    _tasksInPriorityOrder.Insert(position, task);
            
            if (task.ComparisonHash.HasValue)
                _tasksByComparisonHash[task.ComparisonHash.Value] = task;
		}

		/// <summary>
		/// Returns the task that is actually in the queue, which is the existing entry when one
		/// with an equal comparison hash was found. Tasks without a hash are always added as new.
		/// </summary>
		private LocalProcessingTask queueTaskReturningQueuedTask(LocalProcessingTask task)
		{
			LocalProcessingTask queuedTask = null;

			if (task.ComparisonHash.HasValue)
				queuedTask = _tasksByComparisonHash.TryGet(task.ComparisonHash.Value);

			if (queuedTask == null)
			{
				task.Queue = this;

				Logger.LogLine("Queuing new task: " + task + " with id: " + task.TaskId);
				addTaskConsideringPriority(task);
				queuedTask = task;

				EventRouter.Publish(new TaskQueuedEvent(task));

				return queuedTask;
			}

			// The existing entry takes the new priority and properties and is reinserted at its
			// new position. BlockDependentTasksFromProcessing is cleared so dependents are no
			// longer held back by it.
			_tasksInPriorityOrder.Remove(queuedTask);
			queuedTask.Priority = task.Priority;
		    queuedTask.BlockDependentTasksFromProcessing = false;
			queuedTask.CopyProperties(task);
			addTaskConsideringPriority(queuedTask);

			EventRouter.Publish(new TaskRequeuedEvent(queuedTask));

			// A running task is not reset. The out-of-date state marks it for another run after
			// the current one completes.
			if (queuedTask.State == TaskState.BeingProcessed || queuedTask.State == TaskState.BeingProcessedButOutOfDate)
			{
				Logger.LogLine("Marking existing task " + queuedTask + " for re-execution when it has completed");
				queuedTask.State = TaskState.BeingProcessedButOutOfDate;

				return queuedTask;
			}

		    // A task that is not running gets a fresh PerfTracker and goes back to Unprocessed if
		    // it had already finished.
		    queuedTask.PerfTracker = new PerfTracker();

		    if (queuedTask.State == TaskState.Unprocessed)
				return queuedTask;

			Logger.LogLine("Marking existing task " + queuedTask + " for execution");
		    queuedTask.State = TaskState.Unprocessed;

		    return queuedTask;

		}

		/// <summary>
		/// Raises each dependency's priority to at least the dependent task's, so a dependency
		/// never sorts behind a task waiting on it. With a task at priority 10 and a dependency at
		/// 4, the dependency becomes 10 and is moved. Stretch-target status spreads to dependencies
		/// assigned to the same node.
		/// </summary>
		private void adjustPrioritisationAroundTask(LocalProcessingTask task)
		{
			foreach (var dependency in task.GetAllDependencies())
			{
				if (dependency.Priority < task.Priority)
				{
					dependency.Priority = task.Priority;

					_tasksInPriorityOrder.Remove(dependency);
					addTaskConsideringPriority(dependency);
				}

				if (task.IsStretchTarget && dependency.GridNodeToExecuteOn == task.GridNodeToExecuteOn)
					dependency.IsStretchTarget = true;
			}
		}

		private void clearDependencyCacheForAllTasks()
		{
			_taskDependencyCache.Clear();
			_tasksInPriorityOrder.Do(t => t.ClearCachedDependencies());
		}

		public TaskDependencyState GetDependenciesForTask(LocalProcessingTask task)
		{
			// The key is the task type and target component, so tasks sharing both get the same
			// cached dependency state.
			var key = new TaskDependencyStateCacheKey(task.GetType(), task.TargetComponent);
			var cacheResult = _taskDependencyCache.TryGet(key);
			if (cacheResult != null)
			    return cacheResult;

			var dependencyState = task.DoGetDependencies();
			_taskDependencyCache[key] = dependencyState;

			return dependencyState;
		}

		public IList<LocalProcessingTask> Tasks => _tasksInPriorityOrder;

	    private int MaxProcessingThreads
		{
			get
			{
			    // Read lazily and then cached until maxNumberOfProcessingThreadsChanged or
			    // systemDisabled clears it.
			    if (!_maxNumberOfProcessingThreads.HasValue)
					_maxNumberOfProcessingThreads = (int) ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();

				return _maxNumberOfProcessingThreads.Value;
			}
		}

		private void clearExistingTaskExecutionPlan(LocalProcessingTask task, GridNodeLane executingNodeLane)
		{
			if (task.PlannedProcessingLane == null)
				return;

			if (task.PlannedProcessingLane == executingNodeLane)
			{
				task.PlannedProcessingLane = null;
				return;
			}

			var invalidatedLane = task.PlannedProcessingLane;
			task.PlannedProcessingLane = null;
			EventRouter.Publish(new TaskPlanReassignedEvent(task, invalidatedLane));

			// A local plan held local capacity, so dropping one schedules another local launch
			// check.
			if (invalidatedLane.NodeId == GridNodeId.Local)
				QueuedActionHandler.QueueCoreAction(checkForTasksToLaunch);
		}

		private void checkForTasksToLaunch()
		{
			if (!_isActive || _dteIsBuilding)
				return;

			// Without allocation lanes, a single lane with id -1 is checked against the global
			// limit. Reserved capacity counts as active threads in it.
			if (_coreAllocator.Lanes == null)
			{
				var activeThreadsInLane = _localQueueProcessingThreadsActive + _reservedCapacity;
				checkForTasksToLaunchInLane(MaxProcessingThreads, activeThreadsInLane, null);
				return;
			}

			foreach (var lane in _coreAllocator.Lanes)
			{
				lane.Lock();
				try
				{
					// Each CPU lane is checked under its own lock. Active threads are the lane
					// maximum minus its free threads.
					checkForTasksToLaunchInLane(lane.MaxNumberOfProcessingThreads, lane.MaxNumberOfProcessingThreads - lane.AvailableThreads, lane);
				}
				finally
				{
					lane.Unlock();
				}
			}
		}

		/// <summary>
		/// Each pass runs under _lockHandle and launches at most one task, then repeats. In a
		/// do-while, continue jumps to the repeat test, so setting repeat to false ends the loop.
		/// The loop stops when nothing is found, when only a plan is made, or when capacity is used
		/// up.
		/// </summary>
		private void checkForTasksToLaunchInLane(int maxProcessingThreadsInLane, int activeThreadsInLane, CpuCoreAllocationLane allocationLane)
		{
			var repeat = false;
			do
			{
				lock (_lockHandle)
				{
					var activeThreads = _localQueueProcessingThreadsActive + _reservedCapacity;

					// && binds tighter than ||. In stretch-only mode a pass may still run when
					// active threads equal the limit. For example, with a limit of 0 and nothing
					// active, only stretch targets can launch. With a limit of 4 and 4 active in
					// normal mode, the loop breaks.
					var stretchTargetsOnly = activeThreads == 0 && MaxProcessingThreads == 0 || !_gridClient.IsLocalProcessingAllowed();
					if (activeThreads > MaxProcessingThreads || (!stretchTargetsOnly && activeThreads == MaxProcessingThreads))
						break;

					if (activeThreadsInLane > maxProcessingThreadsInLane)
						break;

					var maxNonTimeCriticalThreadsAvailable = getMaxNonTimeCriticalThreadsAvailable(false);

					Logger.LogLine("Checking for tasks to launch ({0} out of {1} concurrent tasks are active in lane)", activeThreadsInLane, maxProcessingThreadsInLane);
					Logger.LogLine("Stretch targets only = " + stretchTargetsOnly);
					Logger.LogLine("Max non-TimeCritical threads available = " + maxNonTimeCriticalThreadsAvailable);
					var laneId = allocationLane == null ? -1 : allocationLane.Id;

					if (_tasksInPriorityOrder.Count > 0)
					{
						var localNodeLane = new GridNodeLane(GridNodeId.Local, laneId);
						var resourcesAlreadyInUse = getResourcesAlreadyInUseLocally();
						var testFilter = ServiceLocator.Get<ClientSettings>().TestFilter.Get();

						// Refreshed only here, yet taskCanBeExecutedOnNode also reads it during
						// grid fetches, where the value from the last local check applies.
						_isLocalProcessingAllowed = _gridClient.IsLocalProcessingAllowed();
					    var capabilities = ServiceLocator.Get<CoreSettings>().Capabilities.Get();
					    // The free threads in this lane. A non-stretch task needing more than this
					    // is planned instead of launched.
					    var availableThreads = maxProcessingThreadsInLane - activeThreadsInLane;

                        Logger.LogLine("Resources already in use = " + resourcesAlreadyInUse);
					    Logger.LogLine("Test filter = " + testFilter);
					    Logger.LogLine("Local processing allowed = " + _isLocalProcessingAllowed);
					    Logger.LogLine("Capabilities = " + capabilities);

                        var taskFetchResult = getNextTaskToProcess(new QueueTaskSearchConditions(maxNonTimeCriticalThreadsAvailable, stretchTargetsOnly, localNodeLane, resourcesAlreadyInUse, capabilities, testFilter, maxProcessingThreadsInLane),availableThreads);

						if (taskFetchResult.IsNull)
						{
							reportCapacityAvailable();
							repeat = false;
							continue;
						}

						if (taskFetchResult.PlannedExecutionOnly)
						{
							Logger.LogLine("Planning execution of task " + taskFetchResult.Task + " on local processor with lane " + laneId);
							taskFetchResult.Task.PlannedProcessingLane = localNodeLane;
							repeat = false;
							continue;
						}

						var task = taskFetchResult.Task;
                        clearExistingTaskExecutionPlan(task, localNodeLane);

					    splitTaskIfNecessary(task, testFilter);

					    if (allocationLane != null)
					        task.AssignedCores = allocationLane.AllocateCores((int) task.ThreadCount);
					    else
					        task.AssignedCores = null;

					    task.LaneId = laneId;

					    task.State = TaskState.BeingProcessed;

						_localTasksInProgress.Add(task);
						_allTasksInProgress.Add(task);

						_localQueueProcessingThreadsActive += (int) task.ThreadCount;
						_totalProcessingThreadsActive += (int) task.ThreadCount;
						// The lane's active count is updated locally so the next pass of this loop
						// sees the thread just used.
						activeThreadsInLane += (int) task.ThreadCount;

						if (task.IsTimeCritical)
						{
							_localTimeCriticalThreadsActive += (int) task.ThreadCount;
							_totalTimeCriticalThreadsActive += (int) task.ThreadCount;
						}

						if (task.IsTrackedForPerformance)
							trackTaskDependencyPerformance(task, GridNodeId.Local);

						Logger.LogLine($"Preparing task {task} with priority {task.Priority} for processing");
                        // Preparation runs synchronously on this thread, still under _lockHandle,
                        // before the worker thread starts.
                        task.PerfTracker.TrackActivity("Prepare " + (task.IsPrimaryTask ? "primary ":"") + "task for processing '" + task.Name + "'",
						                               task.PrepareForProcessing);

						ServiceLocator.Get<IThreadFactory>().CreateThread(() => processTask(task), task.GetType().Name, task.AssignedCores);
					

						Logger.LogLine($"Started new thread to process task {task}");

						// Try to launch another task with the remaining capacity.
						repeat = true;
						continue;
					}

				    Logger.LogLine("There are no tasks remaining in the processing queue");
				    reportCapacityAvailable();
				}
			} while (repeat);
		}

		private void reportCapacityAvailable()
		{
		    // Reports how many queued tasks are still Unprocessed, whatever node they target.
		    EventRouter.Publish(new ProcessingQueueCapacityAvailableEvent(_tasksInPriorityOrder.Count(t => t.State == TaskState.Unprocessed)));
		}

		/// <summary>
		/// Merges the performance data of dependencies that ran on the same node into this task's
		/// tracker, so their time shows up in this task's profile.
		/// </summary>
		private static void trackTaskDependencyPerformance(LocalProcessingTask task, GridNodeId targetNode)
		{
			var dependencies = task.GetDependencies();
			if (dependencies.TaskDependencies.Count <= 0)
				return;

			foreach (var dependency in dependencies.TaskDependencies)
			{
				if (dependency.GridNodeToExecuteOn == targetNode)
				{
					var dependentTask = dependency;
				    dependentTask.PerfTracker.TrimRootTimes();
                    task.PerfTracker.AddTrackedPerfDataToContext(dependentTask.PerfTracker, "Dependency '" + dependentTask.Name + "'", false);
				}
			}
		}

		private void splitTaskIfNecessary(LocalProcessingTask task, SelectorNode filter)
		{
			var splitTask = task.SplitUsingFilter(filter);
			if (splitTask == null)
				return;

			// The split-off part inherits a copy of the original perf tracker. Queuing it may
			// merge it into an existing entry with an equal hash.
			splitTask.PerfTracker = task.PerfTracker.Clone();

			Logger.LogLine($"Queuing split task {task}");
			queueTaskReturningQueuedTask(splitTask);
		}

		private int getMaxNonTimeCriticalThreadsAvailable(bool isGridTaskRequest)
		{
		    // The second argument is the number of time-critical threads running on the grid, that
		    // is, the total minus the local count.
		    return _timeCriticalTaskCalculator.GetMaxNonTimeCriticalThreadsAvailable(_totalTimeCriticalThreadsActive, _totalTimeCriticalThreadsActive - _localTimeCriticalThreadsActive, _localQueueProcessingThreadsActive, _totalProcessingThreadsActive, isGridTaskRequest);
		}

		/// <summary>
		/// Union of the resources of local running tasks only. Grid requests pass the node's own
		/// usage instead.
		/// </summary>
		private ResourceUsageStamp getResourcesAlreadyInUseLocally()
		{
			var resourcesAlreadyInUse = ResourceUsageStamp.Empty;

			foreach (var inProgressTask in _localTasksInProgress)
				resourcesAlreadyInUse = resourcesAlreadyInUse.MergeWith(inProgressTask.ResourcesUsed);

		    return resourcesAlreadyInUse;
		}

		/// <summary>
		/// Runs on the worker thread. The perf tracker, task log id and verbosity are set for the
		/// task's duration and reset in finally. An exception from the task is logged and reported
		/// as failure, so completion is always published unless publishing itself throws.
		/// </summary>
		private void processTask(LocalProcessingTask task)
		{
			bool processingSuccessful;

            PerfTracker.Current = task.PerfTracker;
			_taskLogListener.RegisterTaskForLogMessages(task);
			LoggingHelper.TaskLogId = new TaskLogId(task.TaskId);
			LoggingHelper.ContextualVerbosity = ServiceLocator.Get<CoreSettings>().LogVerbosity.Get();

			try
			{
				processingSuccessful = false;
                PerfTracker.Current.TrackActivity("Process task '" + (task.Name) + "'", () =>
				{
					try
					{
						processingSuccessful = task.ProcessTaskAndReturnSuccessFlag();
					}
					catch (Exception ex)
					{
						ServiceLocator.Get<IErrorHandler>().LogException(ex);
						processingSuccessful = false;
					}

					Logger.LogLine($"Task processing complete for {task}, processing time: {task.ProcessingTime}");
				});

				EventRouter.Publish(new TaskInternalProcessingComplete(task, processingSuccessful));
			}
			finally
			{
				_taskLogListener.UnregisterTaskForLogMessages(task);
				LoggingHelper.TaskLogId = Common.Logging.TaskLogId.Empty;
				PerfTracker.Current = null;
			}
		}

	    /// <summary>
	    /// Private event type, so only this queue raises it, and its handler does the completion
	    /// bookkeeping on the event router's side.
	    /// </summary>
	    private class TaskInternalProcessingComplete : RoutedEvent
	    {
	        public LocalProcessingTask Task { get; private set; }
	        public bool ProcessingSuccessful { get; private set; }
	        public TaskInternalProcessingComplete(LocalProcessingTask task, bool processingSuccessful)
	        {
	            ProcessingSuccessful = processingSuccessful;
	            Task = task;
	        }

	        protected override string GetEventSummary()
	        {
	            return Task.ToString();
	        }
	    }

		/// <summary>
		/// The finally block always removes the task from the in-progress lists and returns its
		/// threads, even if a completion callback throws, then schedules a new launch check.
		/// </summary>
		private void taskInternalProcessingComplete(TaskInternalProcessingComplete e)
		{
		    e.Task.PerfTracker.TrackActivity("Complete processing of task '" + (e.Task.Name) + "'", () =>
            {
                try
                {
                    e.Task.CompleteProcessing(e.ProcessingSuccessful);

                    if (e.ProcessingSuccessful)
                        e.Task.AfterProcessingCompletedSuccessfully();
                    else
                        e.Task.AfterProcessingFailed();
                }
                finally
                {
                    // No processed event is published for a task that was removed from the queue,
                    // or that is back to Unprocessed after completion.
                    if (e.Task.State != TaskState.Unprocessed && _tasksInPriorityOrder.Contains(e.Task))
                        EventRouter.Publish(new TaskProcessedEvent(e.Task, e.ProcessingSuccessful));

                    _localTasksInProgress.Remove(e.Task);
                    _allTasksInProgress.Remove(e.Task);

                    _localQueueProcessingThreadsActive -= (int)e.Task.ThreadCount;
                    _totalProcessingThreadsActive -= (int)e.Task.ThreadCount;

                    if (e.Task.IsTimeCritical)
                    {
                        _localTimeCriticalThreadsActive -= (int)e.Task.ThreadCount;
                        _totalTimeCriticalThreadsActive -= (int)e.Task.ThreadCount;
                    }

                    QueuedActionHandler.QueueCoreAction(checkForTasksToLaunch, false, true);
                }
		    });
		}

		/// <summary>
		/// Scans in priority order. The first potentially processable task that needs planning ends
		/// the search as a plan-only result, unless it is planned for another lane. For example, a
		/// priority-10 task needing 4 threads when 2 are free is planned, and lower-priority
		/// one-thread tasks are not launched in that call, which holds capacity for it.
		/// </summary>
		private TaskFetchResult getNextTaskToProcess(QueueTaskSearchConditions taskSearchConditions, int availableThreads)
		{
			for (var i = 0; i < _tasksInPriorityOrder.Count; i++)
			{
				var task = _tasksInPriorityOrder[i];

				if (taskCanPotentiallyBeProcessed(task, taskSearchConditions))
				{
					if (taskExecutionMustBePlanned(task, taskSearchConditions, availableThreads))
					{
						if (task.PlannedProcessingLane == null || task.PlannedProcessingLane == taskSearchConditions.GridNodeLane)
							return new TaskFetchResult(task, true);
					}

					if (taskIsReadyForProcessing(task, taskSearchConditions, availableThreads))
						return new TaskFetchResult(task);
				}
			}

			return new TaskFetchResult(null);
		}

		/// <summary>
		/// Applies only to multi-thread tasks. For example, a non-stretch task needing 3 threads
		/// with 2 available must be planned. A time-critical task ignores the non-time-critical
		/// allowance.
		/// </summary>
		private bool taskExecutionMustBePlanned(LocalProcessingTask task, QueueTaskSearchConditions taskSearchConditions, int availableThreads)
		{
			if (task.ThreadCount <= 1)
				return false;

			if (!task.IsTimeCritical && task.ThreadCount > taskSearchConditions.MaxNonTimeCriticalThreadsAvailable)
				return true;

			if (!task.IsStretchTarget && task.ThreadCount > availableThreads)
				return true;

			return false;
		}

		/// <summary>
		/// Repeats the thread tests from taskExecutionMustBePlanned as hard rejections, and adds
		/// the stretch-only mode and resource conflicts.
		/// </summary>
		private bool taskIsReadyForProcessing(LocalProcessingTask task, QueueTaskSearchConditions taskSearchConditions, int availableThreads)
		{
			if (taskSearchConditions.StretchTargetsOnly && !task.IsStretchTarget)
				return false;

			if (!task.IsTimeCritical && task.ThreadCount > taskSearchConditions.MaxNonTimeCriticalThreadsAvailable)
				return false;

			if (!task.IsStretchTarget && task.ThreadCount > availableThreads)
				return false;

			if (!checkResourcesAreNotLocked(task, taskSearchConditions))
				return false;

			return true;
		}

        private bool taskCanPotentiallyBeProcessed(LocalProcessingTask task, QueueTaskSearchConditions taskSearchConditions)
		{
			if (task.State != TaskState.Unprocessed)
				return false;

			// Stretch targets may exceed the node's maximum thread count.
			if (task.ThreadCount > taskSearchConditions.MaxThreads)
			{
			    if (!task.IsStretchTarget)
			        return false;
			}

			if (!taskCanBeExecutedOnNode(task, taskSearchConditions.GridNodeLane.NodeId))
				return false;

			if (taskSearchConditions.AvailableCapabilities != null && !taskSearchConditions.AvailableCapabilities.IsCapableOf(task.RequiredCapabilities))
				return false;

            // Tasks that use the debugger bypass the test filter.
            if (!task.UsesDebugger)
            {
                if (!task.MatchesFilter(taskSearchConditions.TestFilter))
                    return false;
            }

			if (taskSearchConditions.TasksToIncludeFilter != null)
			{
				if (!taskSearchConditions.TasksToIncludeFilter(task))
					return false;
			}

			return checkTaskDependenciesAreProcessed(task, taskSearchConditions.GridNodeLane.NodeId);
		}

		/// <summary>
		/// A task bound to the local node is rejected when the local limit is 0 or local processing
		/// is off, unless it is a stretch target. A task with no node assigned matches any node.
		/// </summary>
		private bool taskCanBeExecutedOnNode(LocalProcessingTask task, GridNodeId gridNode)
		{
			var applicableNode = task.GridNodeToExecuteOn;

			if (applicableNode == GridNodeId.Local && !task.IsStretchTarget)
			{
				if ((MaxProcessingThreads == 0) || !_isLocalProcessingAllowed)
					return false;
			}

			return applicableNode == gridNode || applicableNode == null;
		}

		private bool checkResourcesAreNotLocked(LocalProcessingTask task, QueueTaskSearchConditions taskSearchConditions)
		{
			// A task using no resources never conflicts.
			if (task.ResourcesUsed.IsEmpty())
				return true;

			if (task.ResourcesUsed.IsInConflictWith(taskSearchConditions.ResourcesAlreadyInUse))
				return false;

            return !higherPriorityTaskWouldBeBlockedByThisTask(task, taskSearchConditions);
		}

        /// <summary>
        /// When nothing is running at all, no conflict check against higher-priority tasks is made.
        /// Otherwise the task yields to any higher-priority Unprocessed task with conflicting
        /// resources that could itself be processed under the same conditions.
        /// </summary>
        private bool higherPriorityTaskWouldBeBlockedByThisTask(LocalProcessingTask task, QueueTaskSearchConditions taskSearchConditions)
		{
			if (_allTasksInProgress.Count == 0)
			    return false;

			return _tasksInPriorityOrder.Any(t => t.State == TaskState.Unprocessed && t.Priority > task.Priority && t.ResourcesUsed.IsInConflictWith(task.ResourcesUsed) && taskCanPotentiallyBeProcessed(t, taskSearchConditions));
		}

		private bool checkTaskDependenciesAreProcessed(LocalProcessingTask task, GridNodeId applicableNode)
		{
			var dependencyState = task.GetDependencies();

			if (!dependencyState.CanProcessTask)
				return false;

			// An unfinished or blocking dependency holds the task back only when both are assigned
			// to the same node. Dependencies assigned elsewhere are not checked here.
			foreach (var dependencyTask in dependencyState.TaskDependencies)
			{
                if (dependencyTask.State != TaskState.ProcessingSucceeded || dependencyTask.BlockDependentTasksFromProcessing)				
                {
                    if (dependencyTask.GridNodeToExecuteOn == applicableNode)
                        return false;
                }
			}

			return true;
		}

		public void RemoveTasks(Func<LocalProcessingTask, bool> taskSelector)
		{
			// The selector runs once here and again in RemoveAll, so it must give the same answer
			// on both passes. Tasks already in progress stay in the in-progress lists.
			var tasksToRemove = _tasksInPriorityOrder.Where(taskSelector).ToArray();

			if (tasksToRemove.Length == 0)
				return;

			foreach (var task in tasksToRemove)
			{
				if (task.ComparisonHash.HasValue)
					_tasksByComparisonHash.Remove(task.ComparisonHash.Value);

				// Passing null drops every plan with a reassignment event.
				clearExistingTaskExecutionPlan(task, null);
			}

			_tasksInPriorityOrder.RemoveAll(x => taskSelector(x));

			clearDependencyCacheForAllTasks();
			EventRouter.Publish(new TasksRemovedFromQueueEvent(tasksToRemove));
		}

		public IReservedCapacity TryReserveCapacity(int requestedCapacity)
		{
            // A caller running on allocated cores reserves cores from its own lane, limited to the
            // lane's free threads. The amount is also added to _reservedCapacity.
            if (CpuCoreAllocator.CoresAllocatedToCurrentThread != null)
            {
                var lane = _coreAllocator.GetLaneWithCore(CpuCoreAllocator.CoresAllocatedToCurrentThread.First());
                int assignedCapacity;
                int[] reservedCores;

                lane.Lock();
                try
                {
                    assignedCapacity = Math.Min(lane.AvailableThreads, requestedCapacity);
                    reservedCores = lane.AllocateCores(assignedCapacity);
                }
                finally
                {
                    lane.Unlock();
                }
                 
	            lock(_lockHandle)
	                _reservedCapacity += assignedCapacity;
                return new AllocatedReservedQueueCapacity(reservedCores, this, _coreAllocator);
            }

			lock (_lockHandle)
			{
				// Without allocated cores, the global budget applies. For example, with a limit of
				// 8, 5 local threads active, 1 reserved and 4 requested, 2 are assigned.
				var availableCapacity = MaxProcessingThreads - _localQueueProcessingThreadsActive - _reservedCapacity;
				var assignedCapacity = Math.Min(requestedCapacity, availableCapacity);

				_reservedCapacity += assignedCapacity;
				return new ReservedQueueCapacity(assignedCapacity, this);
			}
		}

		public void ReleaseCapacity(int capacity)
		{
			lock (_lockHandle)
			{
				// Clamped at zero. Freed capacity then triggers a deferred launch check.
				_reservedCapacity -= capacity;
				if (_reservedCapacity < 0)
					_reservedCapacity = 0;
			}

			QueuedActionHandler.QueueCoreAction(checkForTasksToLaunch, false, true);
		}
	}
}
