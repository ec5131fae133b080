/*
 * Listens on the event router for engine, build, analysis, test, IDE-build and grid events, and on
 * each one rebuilds an EngineStateSummary describing what the status spinner should show.
 * refreshEngineState reads the processing queue, model data store and grid client through the
 * service locator. It picks the first matching case in priority order: IDE building, build
 * failures, failing tests, nothing queued, then tests queued. It hands the result to a lazily
 * created EngineStateUpdateEventBuffer, which publishes it. _systemEnabled gates this path, and
 * tasks that grid nodes run for other clients are tracked per node so their thread usage can be
 * reported.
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
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Messages;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.EngineState
{
    public class EngineStateSynchroniser
    {
        /// <summary>
        /// Spinner text shown while the IDE is building, in place of any count.
        /// </summary>
        public const string Pause = "| |";

        /// <summary>
        /// False until an EngineEnabledEvent arrives; while false the parameterless
        /// refreshEngineState returns without publishing, though initialisationInProgress and
        /// systemDisabled still publish directly.
        /// </summary>
        private bool _systemEnabled;
        private ClientSettings _config;
        private EngineStateUpdateEventBuffer _updateBuffer;
        /// <summary>
        /// Set and cleared only by the IDE build start and finish events; while true the summary
        /// shows Pause even if builds or tests are failing.
        /// </summary>
        private bool _dteIsBuilding;
        /// <summary>
        /// Per grid node, the tasks it is running for other clients, keyed by task id; their
        /// TaskThreads are summed into remoteFastLaneTasksInProgress, entries go on task completion
        /// and a whole node's entry goes when the node is removed.
        /// </summary>
        private Dictionary<GridNodeId, Dictionary<Guid, NodeTaskInProgress>> _gridNodeTasksInProgressForOtherClients = new Dictionary<GridNodeId, Dictionary<Guid, NodeTaskInProgress>>();
        
        public EngineStateSynchroniser()
        {
            EventRouter.SubscribeTo<EngineEnabledEvent>(engineEnabled);
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
            
            // The only refresh trigger subscribed with a 250 ms queued-event delay; the other
            // triggers refresh with the router's defaults.
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(e => refreshEngineState(), queuedEventDelayInMilliseconds:250);
            EventRouter.SubscribeTo<BuildCompletedEvent>(e => refreshEngineState());
            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(e => refreshEngineState());
            EventRouter.SubscribeTo<AnalysisCompletedEvent>(e => refreshEngineState());
            EventRouter.SubscribeTo<PrimaryAnalysisCompletedEvent>(e => refreshEngineState());
            EventRouter.SubscribeTo<TaskAbortedEvent>(e => refreshEngineState());
            EventRouter.SubscribeTo<StatusIconNeedsRefreshEvent>(e => refreshEngineState());

            EventRouter.SubscribeTo<DteBuildStartedEvent>(dteBuildStarted);
            EventRouter.SubscribeTo<DteBuildFinishedEvent>(dteBuildFinished);

            // Subscribed on the routed event thread, unlike the other handlers, which use the
            // default subscription thread.
            EventRouter.SubscribeTo<InitialisationInProgressEvent>(initialisationInProgress, EventSubscriptionThread.RoutedEventThread);

            EventRouter.SubscribeTo<GridNodeTasksStartedForOtherClientsEvent>(tasksStartedForOtherClients);
            EventRouter.SubscribeTo<GridNodeTaskCompletedForOtherClientEvent>(taskCompletedForOtherClient);
            EventRouter.SubscribeTo<GridNodeRemovedEvent>(gridNodeRemoved);
        }

        private void gridNodeRemoved(GridNodeRemovedEvent e)
        {
            // Any tasks still recorded for the node are discarded, so a later completion event for
            // that node finds nothing and only triggers a refresh.
            _gridNodeTasksInProgressForOtherClients.Remove(e.NodeId);
            refreshEngineState();
        }

        private void tasksStartedForOtherClients(GridNodeTasksStartedForOtherClientsEvent e)
        {
            // TryGet gives null for a node not seen before, which the check below relies on to
            // create and store a fresh inner dictionary.
            var nodeTasks = _gridNodeTasksInProgressForOtherClients.TryGet(e.NodeId);
            if (nodeTasks == null)
            {
                nodeTasks = new Dictionary<Guid, NodeTaskInProgress>();
                _gridNodeTasksInProgressForOtherClients[e.NodeId] = nodeTasks;
            }

            // Keyed by TaskId, so a task reported twice overwrites its entry and its threads are
            // counted once.
            foreach (var task in e.Tasks)
                nodeTasks[task.TaskId] = task;

            refreshEngineState();
        }

        private void taskCompletedForOtherClient(GridNodeTaskCompletedForOtherClientEvent e)
        {
            var nodeTasks = _gridNodeTasksInProgressForOtherClients.TryGet(e.NodeId);
            // A completion for a node with no recorded tasks is ignored apart from the refresh.
            nodeTasks?.Remove(e.TaskId);

            refreshEngineState();
        }

        private void dteBuildStarted(DteBuildStartedEvent e)
        {
            _dteIsBuilding = true;
            refreshEngineState();
        }

        private void dteBuildFinished(DteBuildFinishedEvent e)
        {
            _dteIsBuilding = false;
            refreshEngineState();
        }

        /// <summary>
        /// Created on first use, so the buffer's service-locator lookup of the timer factory is
        /// deferred until a summary is first submitted.
        /// </summary>
        private EngineStateUpdateEventBuffer UpdateBuffer
        {
            get
            {
                if (_updateBuffer == null)
                    _updateBuffer = new EngineStateUpdateEventBuffer();

                return _updateBuffer;
            }
        }

        /// <summary>
        /// Cached on first access; the colour properties below call Get() on each access, so a
        /// changed colour setting shows on the next refresh.
        /// </summary>
        private ClientSettings ClientSettings
        {
            get
            {
                if (_config == null)
                    _config = ServiceLocator.Get<ClientSettings>();

                return _config;
            }
        }

        private LightweightColor InnerCircleColor => ClientSettings.SpinnerInnerCircleColor.Get();
        private LightweightColor BuildFailureCircleColor => ClientSettings.SpinnerBuildFailureCircleColor.Get();
        private LightweightColor TestFailureCircleColor => ClientSettings.SpinnerTestFailureCircleColor.Get();
        private LightweightColor InitialisingCircleColor => ClientSettings.SpinnerInitialisingCircleColor.Get();
        private LightweightColor NormalCircleColor => ClientSettings.SpinnerNormalCircleColor.Get();

        private LightweightColor NormalTextColor => ClientSettings.SpinnerNormalTextColor.Get();
        private LightweightColor FailingTestsTextColor => ClientSettings.SpinnerFailingTestsTextColor.Get();
        private LightweightColor RecentlyFailingTestsTextColor => ClientSettings.SpinnerRecentlyFailingTestsTextColor.Get();
        private LightweightColor FailingBuildTextColor => ClientSettings.SpinnerFailingBuildTextColor.Get();
        private LightweightColor RecentlyFailingBuildTextColor => ClientSettings.SpinnerRecentlyFailingBuildTextColor.Get();
        private LightweightColor TestsQueuedTextColor => ClientSettings.SpinnerTestsQueuedTextColor.Get();

        private LightweightColor BuildTaskSpinnerColor => ClientSettings.SpinnerBuildTaskSpinnerColor.Get();
        private LightweightColor AnalysisTaskSpinnerColor => ClientSettings.SpinnerAnalysisTaskSpinnerColor.Get();
        private LightweightColor TestTaskSpinnerColor => ClientSettings.SpinnerTestTaskSpinnerColor.Get();

        /// <summary>
        /// Worked case: no IDE build, no build failures, no failing tests, and two unprocessed
        /// LocalTestExecutionTasks of 5 and 3 tests give testsQueued 8, so the text is "8" in
        /// TestsQueuedTextColor, or "B" in NormalTextColor if a local build or analysis task is in
        /// progress.
        /// </summary>
        private void refreshEngineState()
        {
            if (!_systemEnabled)
                return;

            var processingQueue = ServiceLocator.Get<IProcessingQueue>();
            var statusTaskCounts = new StatusTaskCounts(processingQueue);
            var statusTestCounts = new StatusTestCounts(ServiceLocator.Get<IModelDataStore>());

            // Materialised once so the spinner colours, activity note and build-in-progress check
            // all work from the same snapshot.
            var tasksBeingProcessed = processingQueue.GetTasksInProgress().ToList();
            var spinnerColors = getSpinnerColors(tasksBeingProcessed);
            var engineActivityNote = getEngineActivityNote(tasksBeingProcessed);

            var gridClient = ServiceLocator.Get<IGridClient>();
            var activeNodesCount = gridClient.GetActiveNodes().Count;
            var remoteNodeCount = gridClient.GetTotalNodeCount();

            // Starts from the remote grid capacity; local capacity is added only when local
            // processing is allowed, from the CpuCoreAllocator if one is registered, otherwise
            // from the configured maximum processing threads.
            var gridCapacity = gridClient.GetTotalGridCapacity();

            if (gridClient.IsLocalProcessingAllowed())
            {
                var cpuCoreAllocator = ServiceLocator.TryGet<CpuCoreAllocator>();
                if (cpuCoreAllocator != null)
                    gridCapacity += cpuCoreAllocator.GetTotalProcessingThreads();
                else
                    gridCapacity += (int) ServiceLocator.Get<CoreSettings>().MaxNumberOfProcessingThreads.Get();
            }

            var localFastLaneCapacity = (int) ClientSettings.FastLaneThreads.Get();
            // Flattens every node's tasks and sums their TaskThreads; node A with tasks of 2 and 1
            // threads plus node B with 4 gives 7.
            var remoteFastLaneTasksInProgress = _gridNodeTasksInProgressForOtherClients.SelectMany(d => d.Value).Sum(t => t.Value.TaskThreads);

            if (_dteIsBuilding)
            {
                refreshEngineState(new EngineStateSummary(Pause, engineActivityNote, statusTestCounts, statusTaskCounts, NormalTextColor, InnerCircleColor, InitialisingCircleColor, spinnerColors, activeNodesCount, remoteNodeCount, gridCapacity, localFastLaneCapacity, remoteFastLaneTasksInProgress));
                return;
            }

            var modelDataStore = ServiceLocator.Get<IModelDataStore>();
            var buildFailureCount = new BuildFailureCount(modelDataStore);
            // Build failures outrank test results; the text is the failure count, coloured
            // differently when the build has failed recently.
            if (buildFailureCount.CountOfAllBuildFailures > 0)
            {
                refreshEngineState(new EngineStateSummary(buildFailureCount.CountOfAllBuildFailures.ToString(), buildFailureCount.GetStatusString(), statusTestCounts, statusTaskCounts, buildFailureCount.BuildHasRecentlyFailed() ? RecentlyFailingBuildTextColor : FailingBuildTextColor, InnerCircleColor, BuildFailureCircleColor, spinnerColors, activeNodesCount, remoteNodeCount, gridCapacity, localFastLaneCapacity, remoteFastLaneTasksInProgress));
                return;
            }

            // While a local build or analysis task is running, the failing or queued count is
            // replaced by "B" in the normal text colour.
            var buildIsInProgress = tasksBeingProcessed.Any(t => t is LocalBuildTask || t is LocalAnalysisTask);
            var currentState = new StatusTestCounts(modelDataStore);
            if (currentState.CountOfAllFailingTests > 0)
            {
                refreshEngineState(new EngineStateSummary(buildIsInProgress ? "B" : currentState.CountOfAllFailingTests.ToString(), currentState.GetStatusString(), statusTestCounts, statusTaskCounts, buildIsInProgress ? NormalTextColor : currentState.HasRecentlyFailingTests() ? RecentlyFailingTestsTextColor : FailingTestsTextColor, InnerCircleColor, TestFailureCircleColor, spinnerColors, activeNodesCount, remoteNodeCount, gridCapacity, localFastLaneCapacity, remoteFastLaneTasksInProgress));
                return;
            }

            // Counts the tests in unprocessed local test tasks, the same sum StatusTaskCounts
            // computes as TestsInQueue.
            var testsQueued = ServiceLocator.Get<IProcessingQueue>().Tasks.OfType<LocalTestExecutionTask>().Where(t => !t.IsProcessed).Sum(t => t.TestCount);

            if (testsQueued == 0)
            {
                // Nothing failing and nothing queued: text "N", or "B" during a local build or
                // analysis.
                refreshEngineState(new EngineStateSummary(buildIsInProgress ? "B" : "N", engineActivityNote, statusTestCounts, statusTaskCounts, NormalTextColor, InnerCircleColor, NormalCircleColor, spinnerColors, activeNodesCount, remoteNodeCount, gridCapacity, localFastLaneCapacity, remoteFastLaneTasksInProgress));
                return;
            }

            refreshEngineState(new EngineStateSummary(buildIsInProgress ? "B" : testsQueued.ToString(), engineActivityNote, statusTestCounts, statusTaskCounts, buildIsInProgress ? NormalTextColor : TestsQueuedTextColor, InnerCircleColor, NormalCircleColor, spinnerColors, activeNodesCount, remoteNodeCount, gridCapacity, localFastLaneCapacity, remoteFastLaneTasksInProgress));
        }

        /// <summary>
        /// During an IDE build the wording is "pausing" while any local task is still being
        /// processed and "paused" otherwise; tasks on other grid nodes are not considered.
        /// </summary>
        private string getEngineActivityNote(IList<LocalProcessingTask> tasksBeingProcessed)
        {
            if (_dteIsBuilding)
            {
                if (tasksBeingProcessed.Any(t => t.IsBeingProcessed && t.GridNodeToExecuteOn == GridNodeId.Local))
                    return "Local processing is pausing to wait for your IDE to build";
                else
                    return "Local processing has paused to wait for your IDE to build";
            }

            if (tasksBeingProcessed.Count == 0)
                return _engineIdleNote;

            return "NCrunch is processing tasks";
        }

        /// <summary>
        /// One colour per task currently being processed, chosen by task type, with tasks of other
        /// types skipped; the array length is what the update buffer compares between successive
        /// summaries.
        /// </summary>
        private LightweightColor[] getSpinnerColors(IList<LocalProcessingTask> tasks)
        {
            var list = new List<LightweightColor>();

            foreach (var t in tasks)
            {
                if (!t.IsBeingProcessed)
                    continue;

                if (t is LocalBuildTask)
                    list.Add(BuildTaskSpinnerColor);
                else if (t is LocalTestExecutionTask)
                    list.Add(TestTaskSpinnerColor);
                else if (t is LocalAnalysisTask)
                    list.Add(AnalysisTaskSpinnerColor);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Publishes without checking _systemEnabled, with empty counts and zero grid figures;
        /// TaskCount 3 gives three spinner segments, all in the build colour.
        /// </summary>
        private void initialisationInProgress(InitialisationInProgressEvent e)
        {
            var colors = new LightweightColor[e.TaskCount];
            for (var n = 0; n < colors.Length; n++)
                colors[n] = BuildTaskSpinnerColor;

            refreshEngineState(new EngineStateSummary("N", "NCrunch engine is initialising", new StatusTestCounts(), StatusTaskCounts.Empty, NormalTextColor, InnerCircleColor, InitialisingCircleColor, colors, 0, 0, 0, 0, 0));
        }

        private void systemDisabled(SystemDisabledEvent e)
        {
            _systemEnabled = false;
            // Forced immediate so the disabled state is never held back by the buffer's 500 ms
            // delay for shrinking spinners.
            refreshEngineState(EngineStateSummary.EngineDisabled, true);
        }

        private void engineEnabled(EngineEnabledEvent e)
        {
            _systemEnabled = true;
            refreshEngineState();
        }

        /// <summary>
        /// Every summary produced here goes through the buffer rather than being published
        /// directly.
        /// </summary>
        private void refreshEngineState(EngineStateSummary specification, bool forceImmediateUpdate = false)
        {
            UpdateBuffer.SubmitBufferedSpecification(specification, forceImmediateUpdate);
        }

        private const string _engineIdleNote = "NCrunch engine is idle";
    }
}
