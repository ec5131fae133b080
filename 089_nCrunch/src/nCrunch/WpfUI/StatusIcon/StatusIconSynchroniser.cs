/*
 * Turns routed system, initialisation and processing-queue events into status icon specifications
 * and hands each one to a shared update buffer, which publishes it. The enabled and disabled
 * events toggle a flag that gates every queue-driven refresh, so test data, aborted-task and
 * refresh events change nothing until the system has been enabled. While enabled, the icon shows
 * the first that applies of build failures, failing tests, a paused state or the queued test
 * count, with one background spinner colour per running task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client;
using nCrunch.Client.Model;
using nCrunch.Client.Model.InitialisationEvents;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.VSAddIn.UI.ConfigTree;

namespace nCrunch.WpfUI.StatusIcon
{
    public class StatusIconSynchroniser
    {
        /// <summary>
        /// Icon text for the paused and idle states, also shown when no tests are queued.
        /// </summary>
        public const string Pause = "| |";
        /// <summary>
        /// Starts false, so queue-driven updates are ignored until a SystemEnabledEvent arrives;
        /// only the enabled and disabled handlers set it.
        /// </summary>
        private bool systemEnabled;
        private IClientConfig clientConfig;
        private StatusIconUpdateEventBuffer updateEventBuffer;

        public StatusIconSynchroniser()
        {
            // Initialisation loading and status events are delivered on the async thread and the
            // rest on the route thread, so UpdateStatusIcon can be reached from either.
            EventRouter.SubscribeTo<SystemEnabledEvent>(Update, EventSubscriptionThread.RouteThread);
            EventRouter.SubscribeTo<SystemDisabledEvent>(Update, EventSubscriptionThread.RouteThread);
            EventRouter.SubscribeTo<InitialisationLoadingProjectsEvent>(Update, EventSubscriptionThread.AsyncThread);
            EventRouter.SubscribeTo<InitialisationStatusUpdateEvent>(Update, EventSubscriptionThread.AsyncThread);
            EventRouter.SubscribeTo<InitialisationCompletedEvent>(Update, EventSubscriptionThread.RouteThread);
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(Update, EventSubscriptionThread.RouteThread);
            EventRouter.SubscribeTo<TaskAbortedEvent>(Update, EventSubscriptionThread.RouteThread);
            EventRouter.SubscribeTo<StatusIconNeedsRefreshEvent>(Update, EventSubscriptionThread.RouteThread);
        }

        /// <summary>
        /// Created on first use, so the buffer, which resolves its timer factory from the service
        /// locator, is not built until the first icon update.
        /// </summary>
        private StatusIconUpdateEventBuffer EventBuffer
        {
            get
            {
                if (updateEventBuffer == null)
                    updateEventBuffer = new StatusIconUpdateEventBuffer();

                return updateEventBuffer;
            }
        }

        private IClientConfig Config
        {
            get
            {
                if (clientConfig == null)
                    clientConfig = ServiceLocator.Get<IClientConfig>();

                return clientConfig;
            }
        }

        /// <summary>
        /// Each colour property wraps the current configuration value in a new LightweightColor on
        /// every read, so a configuration change shows up at the next icon update.
        /// </summary>
        private LightweightColor SpinnerInnerCircleColor { get { return new LightweightColor(Config.SpinnerInnerCircleColor); } }
        private LightweightColor SpinnerBuildFailureCircleColor { get { return new LightweightColor(Config.SpinnerBuildFailureCircleColor); } }
        private LightweightColor SpinnerTestFailureCircleColor { get { return new LightweightColor(Config.SpinnerTestFailureCircleColor);} }
        private LightweightColor SpinnerInitialisingCircleColor { get { return new LightweightColor(Config.SpinnerInitialisingCircleColor); } }
        private LightweightColor SpinnerNormalCircleColor { get { return new LightweightColor(Config.SpinnerNormalCircleColor); } }
        private LightweightColor SpinnerNormalTextColor { get { return new LightweightColor(Config.SpinnerNormalTextColor); } }
        private LightweightColor SpinnerFailingTestsTextColor { get { return new LightweightColor(Config.SpinnerFailingTestsTextColor); } }
        private LightweightColor SpinnerRecentlyFailingTestsTextColor { get { return new LightweightColor(Config.SpinnerRecentlyFailingTestsTextColor); } }
        private LightweightColor SpinnerFailingBuildTextColor { get { return new LightweightColor(Config.SpinnerFailingBuildTextColor); } }
        private LightweightColor SpinnerRecentlyFailingBuildTextColor { get { return new LightweightColor(Config.SpinnerRecentlyFailingBuildTextColor); } }
        private LightweightColor SpinnerTestsQueuedTextColor { get { return new LightweightColor(Config.SpinnerTestsQueuedTextColor); } }
        private LightweightColor SpinnerBuildTaskSpinnerColor { get { return new LightweightColor(Config.SpinnerBuildTaskSpinnerColor); } }
        private LightweightColor SpinnerAnalysisTaskSpinnerColor { get { return new LightweightColor(Config.SpinnerAnalysisTaskSpinnerColor); } }
        private LightweightColor SpinnerTestTaskSpinnerColor { get { return new LightweightColor(Config.SpinnerTestTaskSpinnerColor); } }

        /// <summary>
        /// Takes the first case that matches, in this order: build failures, failing tests, any
        /// paused task, no queued tests, queued tests; each case submits one specification and
        /// returns.
        /// </summary>
        private void UpdateFromQueueIfEnabled()
        {   
            if (!systemEnabled)
                return;

            var processingTasks = ServiceLocator.Get<IProcessingQueue>().Tasks;

            // Only tasks being processed feed the spinner colours and the task description; queued
            // tasks that have not started are left out here.
            var inProgressTasks = processingTasks.Where(t => t.IsBeingProcessed).ToList();

            LightweightColor[] backgroundSpinnerColors = GetBackgroundSpinnerColors(inProgressTasks);

            var tasksDescription = GetTasksDescription(inProgressTasks);

            var data = ServiceLocator.Get<IUIDataStore>();
            
            var failureCount = new BuildFailureCount(data);
            if (failureCount.CountOfAllBuildFailures > 0)
            {
                var failureText = failureCount.CountOfAllBuildFailures.ToString();
                var failureMouseOverText = failureCount.GetStatusString() + tasksDescription;
                var failureTextColor = failureCount.BuildHasRecentlyFailed() ? SpinnerRecentlyFailingBuildTextColor : SpinnerFailingBuildTextColor;
                UpdateStatusIcon(new StatusIconSpecification(failureText, failureMouseOverText, failureTextColor, SpinnerInnerCircleColor, SpinnerBuildFailureCircleColor, backgroundSpinnerColors));
                return;
            }

            // While a build or analysis runs, the failing-test and queued-test cases below show
            // the all-tests-passed icon text in the normal colour instead of a count, but the
            // build failure case above still shows its count.
            bool buildOrAnalysisInProgress = inProgressTasks.Any(t => t is LocalBuildTask || t is LocalAnalysisTask);

            var failingTestCount = new FailingTestCount(data);
            if (failingTestCount.CountOfAllFailingTests > 0)
            {
                var failingTestsText = failingTestCount.CountOfAllFailingTests.ToString();
                var failingTestsIconText = buildOrAnalysisInProgress ? StatusIconSpecification.CreateAllTestsPassedIconText() : failingTestsText;
                var failingTestsTextColor = buildOrAnalysisInProgress
                    ? SpinnerNormalTextColor
                    : failingTestCount.HasRecentlyFailingTests() ? SpinnerRecentlyFailingTestsTextColor : SpinnerFailingTestsTextColor;
                UpdateStatusIcon(new StatusIconSpecification(failingTestsIconText, failingTestCount.GetStatusString() + tasksDescription, failingTestsTextColor, SpinnerInnerCircleColor, SpinnerTestFailureCircleColor, backgroundSpinnerColors));
                return;
            }

            // Reached only with no build failures and no failing tests; a paused in-progress task
            // then hides the queued test count.
            if (inProgressTasks.Any(t => t.IsPaused))
            {
                UpdateStatusIcon(new StatusIconSpecification("||", tasksDescription, SpinnerNormalTextColor, SpinnerInnerCircleColor, SpinnerNormalCircleColor, backgroundSpinnerColors));
                return;
            }

            // Counts tests in every unprocessed test task in the queue, including tasks not yet
            // started, not just the in-progress list; for example, queued tasks with 3 and 4 tests
            // give 7.
            int countOfTests = ServiceLocator.Get<IProcessingQueue>().Tasks.OfType<LocalTestExecutionTask>().Where(t => !t.IsProcessed).Sum(t => t.TestsToExecute.Count);

            if (countOfTests == 0)
            {
                var readyIconText = buildOrAnalysisInProgress ? StatusIconSpecification.CreateAllTestsPassedIconText() : Pause;
                UpdateStatusIcon(new StatusIconSpecification(readyIconText, tasksDescription, SpinnerNormalTextColor, SpinnerInnerCircleColor, SpinnerNormalCircleColor, backgroundSpinnerColors));
                return;
            }

            string testCountDescription = countOfTests.ToString();

            var iconText = buildOrAnalysisInProgress ? StatusIconSpecification.CreateAllTestsPassedIconText() : testCountDescription;

            // Puts the queued count on the first line and the task description below it, with the
            // second placeholder filled from StringHelper depending on whether the count exceeds
            // one.
            var mouseOverText = String.Format("{0} test{1} queued" + "\n" + "{2}", countOfTests, StringHelper.GetSeperatingVerb(countOfTests > 1), tasksDescription);

            var textColor = buildOrAnalysisInProgress ? SpinnerNormalTextColor : SpinnerTestsQueuedTextColor;

            UpdateStatusIcon(new StatusIconSpecification(iconText, mouseOverText, textColor, SpinnerInnerCircleColor, SpinnerNormalCircleColor, backgroundSpinnerColors));
        }

        /// <summary>
        /// Builds the mouse-over task summary: 'Idle' when nothing runs, 'Paused' when every
        /// in-progress task is paused, 'Processing - nCrunch Paused' when only some are, otherwise
        /// one line per kind of work.
        /// </summary>
        private string GetTasksDescription(IList<LocalProcessingTask> inProgressTasks)
        {
            if (inProgressTasks.Count == 0)
                return "Idle";

            if (inProgressTasks.Any(t => t.IsPaused))
            {
                if (inProgressTasks.Any(t => !t.IsPaused))
                    return "Processing" + " - nCrunch Paused";

                return "Paused";
            }

            // Analysis tasks count as builds; for example, two builds, one analysis and one test
            // give '3 Builds in Progress' then '1 Test in Progress'. Tasks of none of these types
            // add nothing, so the result can be empty.
            int countOfBuilds = inProgressTasks.Count(t => t is LocalBuildTask || t is LocalAnalysisTask);
            int countOfTests = inProgressTasks.Count(t => t is LocalTestExecutionTask);

            var result = NounPhraseHelper("Build", countOfBuilds) + NounPhraseHelper("Test", countOfTests);

            return result.TrimEnd('\n');
        }

        /// <summary>
        /// Returns an empty string for zero, a singular phrase for one and a pluralised phrase
        /// otherwise, each ending in a newline that the caller trims from the last phrase.
        /// </summary>
        private string NounPhraseHelper(string description, int count)
        {
            if (count == 0)
                return string.Empty;

            if (count == 1)
                return "1 " + description + " in Progress" + "\n";

            return count + " " + description + "s" + " in Progress" + "\n";
        }

        /// <summary>
        /// Returns one colour per running, unpaused task, in queue order, chosen by task type; a
        /// task of any other type adds no colour. The array length matters to the update buffer,
        /// which delays specifications with fewer spinners.
        /// </summary>
        private LightweightColor[] GetBackgroundSpinnerColors(IList<LocalProcessingTask> inProgressTasks)
        {
            var backgroundSpinnerColors = new List<LightweightColor>();

            foreach (var task in inProgressTasks.Where(t => !t.IsPaused))
            {
                if (!task.IsBeingProcessed)
                    continue;

                if (task is LocalBuildTask)
                {
                    backgroundSpinnerColors.Add(SpinnerBuildTaskSpinnerColor);
                    continue;
                }

                if (task is LocalTestExecutionTask)
                {
                    backgroundSpinnerColors.Add(SpinnerTestTaskSpinnerColor);
                    continue;
                }

                if (task is LocalAnalysisTask)
                {
                    backgroundSpinnerColors.Add(SpinnerAnalysisTaskSpinnerColor);
                }
            }

            return backgroundSpinnerColors.ToArray();
        }

        private void Update(InitialisationLoadingProjectsEvent e)
        {
            // Counts down the projects still to synchronise, including the current one: with 5
            // projects and index 2 the icon shows 4.
            var mainText = (e.TotalProjects - e.ProjectIndexUnderSynchronisation + 1).ToString();
            var mouseOverText = "Synchronising project " + e.ProjectIndexUnderSynchronisation + " of " + e.TotalProjects;
            UpdateStatusIcon(new StatusIconSpecification(mainText, mouseOverText, SpinnerNormalTextColor, SpinnerInnerCircleColor, SpinnerInitialisingCircleColor, new[] { SpinnerBuildTaskSpinnerColor }));
        }

        private void Update(InitialisationStatusUpdateEvent e)
        {
            // The icon text stays at Pause throughout initialisation; the status itself appears
            // only in the mouse-over.
            string mainText = Pause;
            string mouseOverText = "Initialising - " + e.Status;
            UpdateStatusIcon(new StatusIconSpecification(mainText, mouseOverText, SpinnerNormalTextColor, SpinnerInnerCircleColor, SpinnerInitialisingCircleColor, new[] { SpinnerBuildTaskSpinnerColor }));
        }

        private void Update(InitialisationCompletedEvent e)
        {
            // Shows the idle icon when the system is enabled, or the grey paused icon when it is
            // disabled.
            UpdateStatusIconForCurrentSystemEnabledState();
        }

        private void Update(SystemDisabledEvent e)
        {
            systemEnabled = false;
            // Clears the flag first so queue-driven events arriving afterwards are ignored. The
            // grey icon has no spinners, so the buffer may hold it briefly if the previous icon
            // had some.
            UpdateStatusIcon(new StatusIconSpecification(Pause, "nCrunch Paused", LightweightColor.Colors.Gray, LightweightColor.Colors.White, LightweightColor.Colors.Gray, new LightweightColor[0]));
        }

        private void Update(SystemEnabledEvent e)
        {
            systemEnabled = true;
            // The flag is set before refreshing so the idle icon is chosen rather than the grey
            // paused one.
            UpdateStatusIconForCurrentSystemEnabledState();
        }

        /// <summary>
        /// Shared by the enabled and initialisation-completed handlers; the enabled branch shows
        /// idle text with the initialising circle colour and no spinners, without consulting the
        /// queue.
        /// </summary>
        private void UpdateStatusIconForCurrentSystemEnabledState()
        {
            if (!systemEnabled)
            {
                UpdateStatusIcon(new StatusIconSpecification(Pause, "nCrunch Paused", LightweightColor.Colors.Gray, LightweightColor.Colors.White, LightweightColor.Colors.Gray, new LightweightColor[0]));
                return;
            }
            const string iconText = "| |";
            const string mouseoverText = "Idle";
            UpdateStatusIcon(new StatusIconSpecification(iconText, mouseoverText, SpinnerNormalTextColor, SpinnerInnerCircleColor, SpinnerInitialisingCircleColor, new LightweightColor[0]));
        }

        private void UpdateStatusIcon(StatusIconSpecification specification)
        {
            EventBuffer.SubmitBufferedSpecification(specification);
        }

        /// <summary>
        /// Test data changes, aborted tasks and explicit refresh requests all recompute the icon
        /// from the queue, and all do nothing while the system is disabled.
        /// </summary>
        private void Update(TestDataUpdatedEvent e)
        {
            UpdateFromQueueIfEnabled();
        }

        private void Update(TaskAbortedEvent e)
        {
            UpdateFromQueueIfEnabled();
        }

        private void Update(StatusIconNeedsRefreshEvent e)
        {
            UpdateFromQueueIfEnabled();
        }
    }
}
