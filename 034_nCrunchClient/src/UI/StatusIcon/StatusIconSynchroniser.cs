/*
 * Keeps the status icon in step with engine, build, test and grid events. The constructor
 * subscribes handlers to the event router. Each handler updates shared state (engine enabled, the
 * development environment build flag, and each grid node's task set from other clients) and then
 * calls UpdateStatusIcon. UpdateStatusIcon builds an EngineStateSummary from the processing queue,
 * model data store, grid client and settings. It picks the first matching case: development
 * environment build, build failures, failing tests, no queued tests, or queued tests. Summaries
 * pass through StatusIconUpdateEventBuffer, which publishes StatusIconUpdatedEvent either at once
 * or after a short delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Grid;
using nCrunch.Client.Initialisation;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;
using nCrunch.Core.Events;
using nCrunch.Client.UI.EngineState;

namespace nCrunch.Client.UI.StatusIcon
{
	public class StatusIconSynchroniser
	{
		/// <summary>
		/// Subscriptions are made here, so events raised before construction are never seen.
		/// _engineEnabled starts false, so refreshes do nothing until an EngineEnabledEvent
		/// arrives.
		/// </summary>
		public StatusIconSynchroniser()
		{
			EventRouter.SubscribeTo<EngineEnabledEvent>(OnEngineEnabledEvent);
			EventRouter.SubscribeTo<SystemDisabledEvent>(OnEngineDisabled);
			EventRouter.SubscribeTo<TestDataUpdatedEvent>(OnTestDataUpdatedEvent);
			EventRouter.SubscribeTo<BuildCompletedEvent>(BuildCompleted);
			EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(PrimaryBuildCompleted);
			EventRouter.SubscribeTo<AnalysisCompletedEvent>(AnalysisCompleted);
			EventRouter.SubscribeTo<PrimaryAnalysisCompletedEvent>(PrimaryAnalysisCompleted);
			EventRouter.SubscribeTo<TaskAbortedEvent>(TaskAbort);
			EventRouter.SubscribeTo<StatusIconNeedsRefreshEvent>(OnStatusIconNeedsRefreshEvent);
			EventRouter.SubscribeTo<DteBuildStartedEvent>(OnDteBuildStartedEvent);
			EventRouter.SubscribeTo<DteBuildFinishedEvent>(OnDteBuildFinishedEvent);
			EventRouter.SubscribeTo<InitialisationTaskStartedEvent>(OnInitialisationTaskStarted);
			EventRouter.SubscribeTo<GridNodeTasksStartedForOtherClientsEvent>(OnGridNodeTasksStartedForOtherClients);
			EventRouter.SubscribeTo<GridNodeTaskCompletedForOtherClientEvent>(OnGridNodeTaskCompletedForOtherClient);
			EventRouter.SubscribeTo<GridNodeRemovedEvent>(OnGridNodeRemoved);
		}

		private void OnGridNodeRemoved(GridNodeRemovedEvent e)
		{
			// Dropping the node's set removes its tasks from the busy-node total computed in
			// UpdateStatusIcon.
			_otherClientTasksByNode.Remove(e.NodeId);
			UpdateStatusIcon();
		}

		private void OnGridNodeTasksStartedForOtherClients(GridNodeTasksStartedForOtherClientsEvent e)
		{
			// A null result is treated as "no set yet", so the first start event for a node
			// creates its set.
			var tasksForNode = _otherClientTasksByNode.TryGet(e.NodeId);
			if (tasksForNode == null)
				_otherClientTasksByNode[e.NodeId] = tasksForNode = new HashSet<Guid>();

			// The set is a HashSet, so a task id reported twice for the same node is counted once.
			foreach (var tasks in e.Tasks)
			{
				tasksForNode.Add(tasks.TaskId);
			}
			
			UpdateStatusIcon();
		}

		private void OnGridNodeTaskCompletedForOtherClient(GridNodeTaskCompletedForOtherClientEvent e)
		{
			// A completion for an unknown node changes nothing, but the icon is still refreshed.
			var tasksForNode = _otherClientTasksByNode.TryGet(e.NodeId);
			if (tasksForNode != null)
				tasksForNode.Remove(e.TaskId);

			UpdateStatusIcon();
		}

		private void OnDteBuildStartedEvent(DteBuildStartedEvent e)
		{
			_dteBuildInProgress = true;

			UpdateStatusIcon();
		}

		private void OnDteBuildFinishedEvent(DteBuildFinishedEvent e)
		{
			_dteBuildInProgress = false;

			UpdateStatusIcon();
		}

		private StatusIconUpdateEventBuffer GetUpdateBuffer()
		{
			// The buffer is created on first submit, so its ITimerFactory is resolved then rather
			// than at construction.
			if (_updateBuffer == null) 
				_updateBuffer = new StatusIconUpdateEventBuffer();
			return _updateBuffer;
		}

		private ClientSettings GetClientSettings()
		{
			// The settings are looked up once and reused. A null lookup result is not cached, so
			// it would be retried on the next call.
			if (_clientSettings == null) 
				_clientSettings = ServiceLocator.Get<ClientSettings>();
			return _clientSettings;
		}
		
		private LightweightColor GetInnerCircleColor()
		{
			// Every colour getter calls Get() on the setting each time, so a changed colour
			// setting shows on the next refresh.
			return GetClientSettings().SpinnerInnerCircleColor.Get();
		}

		private LightweightColor GetBuildFailureCircleColor()
		{
			return GetClientSettings().SpinnerBuildFailureCircleColor.Get();
		}

		private LightweightColor GetTestFailureCircleColor()
		{
			return GetClientSettings().SpinnerTestFailureCircleColor.Get();
		}

		private LightweightColor GetInitialisingCircleColor()
		{
			return GetClientSettings().SpinnerInitialisingCircleColor.Get();
		}

		private LightweightColor GetNormalCircleColor()
		{
			return GetClientSettings().SpinnerNormalCircleColor.Get();
		}

		private LightweightColor GetNormalTextColor()
		{
			return GetClientSettings().SpinnerNormalTextColor.Get();
		}


		private LightweightColor GetBlendedRedColor()
		{
			return LightweightColor.Colors.BlendedRed;
		}

		private LightweightColor GetFailingTestsTextColor()
		{
			return GetClientSettings().SpinnerFailingTestsTextColor.Get();
		}

		private LightweightColor GetRecentlyFailingTestsTextColor()
		{
			return GetClientSettings().SpinnerRecentlyFailingTestsTextColor.Get();
		}

		private LightweightColor GetFailingBuildTextColor()
		{
			return GetClientSettings().SpinnerFailingBuildTextColor.Get();
		}

		private LightweightColor GetRecentlyFailingBuildTextColor()
		{
			return GetClientSettings().SpinnerRecentlyFailingBuildTextColor.Get();
		}

		private LightweightColor GetTestsQueuedTextColor()
		{
			return GetClientSettings().SpinnerTestsQueuedTextColor.Get();
		}

		private LightweightColor GetBuildTaskSpinnerColor()
		{
			return GetClientSettings().SpinnerBuildTaskSpinnerColor.Get();
		}

		private LightweightColor GetAnalysisTaskSpinnerColor()
		{
			return GetClientSettings().SpinnerAnalysisTaskSpinnerColor.Get();
		}

		private LightweightColor GetTestTaskSpinnerColor()
		{
			return GetClientSettings().SpinnerTestTaskSpinnerColor.Get();
		}

		private void UpdateStatusIcon()
		{
			// While disabled, refreshes are skipped, so the disabled summary published by
			// OnEngineDisabled stays on display.
			if (!_engineEnabled)
				return;

			var processingQueue = ServiceLocator.Get<IProcessingQueue>();
			var taskCounts = new EngineState.StatusTaskCounts(processingQueue);
			var testCounts = new StatusTestCounts(ServiceLocator.Get<IModelDataStore>());

			// The list is materialised once, so the spinner colours, status string and build check
			// all work from the same snapshot.
			var tasksInProgress = processingQueue.GetTasksInProgress().ToList();
			var spinnerColors = GetSpinnerColors(tasksInProgress);
			var numberOfNodesInProgressString = GetProcessingStatusString(tasksInProgress);

			var gridClient = ServiceLocator.Get<IGridClient>();

			var numberOfActiveGridNodes = gridClient.GetActiveNodes().Count;
			var numberOfNodes = gridClient.GetTotalNodeCount();
			var total = gridClient.GetTotalGridCapacity();

			// Local threads add to grid capacity only when local processing is allowed. For
			// example, grid capacity 4 plus 2 local threads gives a total of 6.
			if (gridClient.IsLocalProcessingAllowed())
				total += (int) ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();

			var minimumFastLaneThreads = (int) GetClientSettings().FastLaneThreads.Get();
			// Sums the task counts across nodes. For example, node A running 2 tasks for other
			// clients and node B running 1 gives 3.
			var totalBusyCommunicationNodes = _otherClientTasksByNode.Sum(x => x.Value.Count);
			
			// A development environment build takes priority over every other case and shows the
			// Pause text with the initialising circle colour.
			if (_dteBuildInProgress)
			{
				SubmitSummary(new EngineStateSummary("| |", numberOfNodesInProgressString, testCounts, taskCounts, GetNormalTextColor(), GetInnerCircleColor(), GetInitialisingCircleColor(), spinnerColors, numberOfActiveGridNodes, numberOfNodes, total, minimumFastLaneThreads, totalBusyCommunicationNodes));
				return;
			}
			
			var modelDataStore = ServiceLocator.Get<IModelDataStore>();
			var failureCounts = new BuildFailureCount(modelDataStore);
			// Build failures are checked before failing tests. Any build failure shows the failure
			// count, even if tests are also failing.
			if (failureCounts.CountOfAllBuildFailures > 0)
			{
				SubmitSummary(new EngineStateSummary(failureCounts.CountOfAllBuildFailures.ToString(), failureCounts.GetStatusString(), testCounts, taskCounts, failureCounts.BuildHasRecentlyFailed() ? GetRecentlyFailingBuildTextColor() : GetFailingBuildTextColor(), GetInnerCircleColor(), GetBuildFailureCircleColor(), spinnerColors, numberOfActiveGridNodes, numberOfNodes, total, minimumFastLaneThreads, totalBusyCommunicationNodes));
				return;
			}

			// This checks the in-progress list, not IsBeingProcessed, so a build task counts here
			// even before it is actively processing.
			var buildCurrentlyInProgress = tasksInProgress.Any(x => x is LocalBuildTask);
			var failingTestCounts = new StatusTestCounts(modelDataStore);
			if (failingTestCounts.CountOfAllFailingTests > 0)
			{
				// While a build is in progress, the failing-test count is replaced by Pause in the
				// normal text colour. Otherwise the colour depends on whether any failures are
				// recent.
				SubmitSummary(new EngineStateSummary(buildCurrentlyInProgress ? "| |" : failingTestCounts.CountOfAllFailingTests.ToString(), failingTestCounts.GetStatusString(), testCounts, taskCounts, buildCurrentlyInProgress ? GetNormalTextColor() : (failingTestCounts.HasRecentlyFailingTests() ? GetRecentlyFailingTestsTextColor() : GetFailingTestsTextColor()), GetInnerCircleColor(), GetTestFailureCircleColor(), spinnerColors, numberOfActiveGridNodes, numberOfNodes, total, minimumFastLaneThreads, totalBusyCommunicationNodes));
				return;
			}

			// Sums TestCount over test tasks that are not yet processed. For example, two
			// unprocessed tasks with 5 and 3 tests give 8.
			var counts = ServiceLocator.Get<IProcessingQueue>().Tasks.OfType<LocalTestExecutionTask>().Where(x => !x.IsProcessed).Sum(x => x.TestCount);
			if (counts == 0)
			{
				// With nothing queued, the text is "0", or Pause during a build.
				SubmitSummary(new EngineStateSummary(buildCurrentlyInProgress ? "| |" : "0", numberOfNodesInProgressString, testCounts, taskCounts, GetNormalTextColor(), GetInnerCircleColor(), GetNormalCircleColor(), spinnerColors, numberOfActiveGridNodes, numberOfNodes, total, minimumFastLaneThreads, totalBusyCommunicationNodes));
				return;
			}

			// Shows the queued test count in the queued colour, unless a build is in progress.
			SubmitSummary(new EngineStateSummary(buildCurrentlyInProgress ? "| |" : counts.ToString(), numberOfNodesInProgressString, testCounts, taskCounts, buildCurrentlyInProgress ? GetNormalTextColor() : GetTestsQueuedTextColor(), GetInnerCircleColor(), GetNormalCircleColor(), spinnerColors, numberOfActiveGridNodes, numberOfNodes, total, minimumFastLaneThreads, totalBusyCommunicationNodes));
		}

		/// <summary>
		/// During a development environment build, the result is "(Building)" if any task is
		/// actively processing, otherwise "Loading". Outside a build it is "Idle" for an empty
		/// list, otherwise "Processing".
		/// </summary>
		private string GetProcessingStatusString(IList<LocalProcessingTask> tasksInProgress)
		{
			if (_dteBuildInProgress)
			{
				if (tasksInProgress.Any(x => x.IsBeingProcessed))
					return "(Building)";
				return "Loading";
			}

			if (tasksInProgress.Count == 0)
				return "Idle";

			return "Processing";
		}
		
		/// <summary>
		/// Adds one colour for each task that is actively processing. Tasks not being processed,
		/// and task types other than the three shown, add none. For example, two building tasks and
		/// one queued test task give two build colours.
		/// </summary>
		private LightweightColor[] GetSpinnerColors(IList<LocalProcessingTask> tasksInProgress)
		{
			var colors = new List<LightweightColor>();
			foreach (var task in tasksInProgress)
			{
				if (!task.IsBeingProcessed)
					continue;

				if (task is LocalBuildTask)
					colors.Add(GetBuildTaskSpinnerColor());
				else if (task is LocalTestExecutionTask)
					colors.Add(GetTestTaskSpinnerColor());
				else if (task is LocalAnalysisTask)
					colors.Add(GetAnalysisTaskSpinnerColor());
			}
			return colors.ToArray();
		}

		private void OnInitialisationTaskStarted(InitialisationTaskStartedEvent e)
		{
			// This summary is built even while the engine is disabled, because it bypasses
			// UpdateStatusIcon. It uses zero grid and thread figures and a single build spinner
			// colour.
			SubmitSummary(new EngineStateSummary("0", "Loading", new StatusTestCounts(ServiceLocator.Get<IModelDataStore>()), new EngineState.StatusTaskCounts(ServiceLocator.Get<IProcessingQueue>()), GetNormalTextColor(), GetInnerCircleColor(),GetInitialisingCircleColor(),new []{GetBuildTaskSpinnerColor()}, 0,0,0,0,0) ,false);
		}

		private void OnEngineDisabled(SystemDisabledEvent e)
		{
			_engineEnabled = false;
			// Forcing an immediate update skips the delay path, so the disabled state is published
			// at once.
			SubmitSummary(EngineStateSummary.EngineDisabled, true);
		}

		private void OnEngineEnabledEvent(EngineEnabledEvent e)
		{
			_engineEnabled = true;
			UpdateStatusIcon();
		}

		private void SubmitSummary(EngineStateSummary summary, bool forceImmediateUpdate = false)
		{
			// All summaries go through the single shared buffer, which decides whether to publish
			// now or after a delay.
			GetUpdateBuffer().SubmitBufferedSpecification(summary, forceImmediateUpdate);
		}

		private void OnTestDataUpdatedEvent(TestDataUpdatedEvent e)
		{
			// This handler and the ones below only trigger a full refresh; the summary is rebuilt
			// from current state each time.
			UpdateStatusIcon();
		}

		private void BuildCompleted(BuildCompletedEvent e)
		{
			UpdateStatusIcon();
		}

		private void PrimaryBuildCompleted(PrimaryBuildCompletedEvent e)
		{
			UpdateStatusIcon();
		}
		
		private void AnalysisCompleted(AnalysisCompletedEvent e)
		{
			UpdateStatusIcon();
		}

		private void PrimaryAnalysisCompleted(PrimaryAnalysisCompletedEvent e)
		{
			UpdateStatusIcon();
		}

		private void TaskAbort(TaskAbortedEvent e)
		{
			UpdateStatusIcon();
		}
		
		private void OnStatusIconNeedsRefreshEvent(StatusIconNeedsRefreshEvent e)
		{
			UpdateStatusIcon();
		}

		/// <summary>
		/// Same text as the literal used in UpdateStatusIcon for build-in-progress cases.
		/// </summary>
		public const string Pause = "| |";

		private bool _engineEnabled;
		private ClientSettings _clientSettings;
		private StatusIconUpdateEventBuffer _updateBuffer;
		/// <summary>
		/// Maps each grid node to the ids of tasks it is running for other clients; the sum of set
		/// sizes feeds the busy-node figure.
		/// </summary>
		private readonly Dictionary<GridNodeId, HashSet<Guid>> _otherClientTasksByNode = new Dictionary<GridNodeId, HashSet<Guid>>();
		private bool _dteBuildInProgress;
	}

	/// <summary>
	/// Publishes status summaries. When the number of spinner colours drops, publishing is held
	/// back briefly.
	/// </summary>
	public class StatusIconUpdateEventBuffer
	{
		public StatusIconUpdateEventBuffer()
		{
			_timerFactory = ServiceLocator.Get<ITimerFactory>();
		}

		public void SubmitBufferedSpecification(EngineStateSummary specification, bool forceImmediateUpdate = false)
		{
			if (_lastSpecification != null)
			{
				// Delays only when the new summary has fewer spinner colours than the last one and
				// no immediate update was requested. For example, going from 3 colours to 1 waits
				// 500 ms. Going from 1 to 3 publishes now, which also cancels any pending delayed
				// summary.
				if ((_lastSpecification.SpinnerColors.Length > specification.SpinnerColors.Length) && !forceImmediateUpdate)
				{
					_lastSpecification = specification;

					// The delayed publish sends this summary only if no newer one was submitted
					// meanwhile, so an older summary never follows a later publish.
					_timerFactory.InvokeTimedAction(TimeSpan.FromMilliseconds(500), () =>
					{
						if (ReferenceEquals(_lastSpecification, specification))
							EventRouter.Publish(new StatusIconUpdatedEvent(specification));
					});

					return;
				}
			}

			_lastSpecification = specification;
			// Storing before publishing makes any pending delayed summary fail its reference
			// check, so it is not sent.
			EventRouter.Publish(new StatusIconUpdatedEvent(specification));
		}
		
		/// <summary>
		/// The field is volatile because the timer callback reads it, possibly outside the
		/// submitting call.
		/// </summary>
		private volatile EngineStateSummary _lastSpecification;
		private readonly ITimerFactory _timerFactory;
	}
	
	/// <summary>
	/// Carries one EngineStateSummary to subscribers. GetEventSummary returns null here.
	/// </summary>
	public class StatusIconUpdatedEvent : SharedEvent
	{
		public StatusIconUpdatedEvent(EngineStateSummary stateSummary)
		{
			_stateSummary = stateSummary;
		}
		
		public EngineStateSummary StateSummary { get { return _stateSummary; } }

		protected override string GetEventSummary()
		{
			return null;
		}

		private readonly EngineStateSummary _stateSummary;
	}

	/// <summary>
	/// Counts in-progress tasks by kind and tests still queued, taken from a processing queue when
	/// constructed.
	/// </summary>
	[Serializable]
	public struct StatusTaskCounts
	{
		public StatusTaskCounts(IProcessingQueue processingQueue) : this()
		{
			// The in-progress result is enumerated three times, once per task kind.
			var tasksInProgress = processingQueue.GetTasksInProgress();
			BuildTasksInProgress = tasksInProgress.OfType<LocalBuildTask>().Count();
			AnalysisTasksInProgress = tasksInProgress.OfType<LocalAnalysisTask>().Count();
			TestTasksInProgress = tasksInProgress.OfType<LocalTestExecutionTask>().Count();
			var testsInQueue = 0;
			// Only test execution tasks that are not yet processed add to the queue. For example,
			// a processed task with 10 tests adds nothing.
			foreach (var task in processingQueue.Tasks)
			{
				if (!(task is LocalTestExecutionTask))
					continue;
				if (task.IsProcessed)
					continue;

				testsInQueue += ((LocalTestExecutionTask) task).TestCount;
			}
			
			TestsInQueue = testsInQueue;
		}

		public int BuildTasksInProgress { get; private set; }
		public int AnalysisTasksInProgress { get; private set; }
		public int TestTasksInProgress { get; private set; }
		public int TestsInQueue { get; private set; }

		/// <summary>
		/// Counts only the three task kinds above; other in-progress task types are not included.
		/// </summary>
		public int TotalTasksInProgress
		{
			get
			{
				return BuildTasksInProgress + AnalysisTasksInProgress + TestTasksInProgress;
			}
		}
	}
}
