/*
 * Turns extension lifecycle, synchronisation, test-data and refresh events into status icon
 * displays, each published through EventRouter as a StatusIconUpdatedEvent. The constructor
 * registers every handler, and the handlers share two pieces of state: the vsEnabled flag and a
 * lazily cached configuration. UpdateWithTaskNumbers reads the processing queue and the UI data
 * store and picks one display in priority order: build failures, then test failures, then paused
 * tasks, then no queued tests, then queued tests. Colours are read from configuration on every
 * update.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.Events;
using nCrunch.Core.Processing;
using nCrunch.VSAddIn.Synchronisation.SynchronisationEvents;
using nCrunch.VSAddIn.UI.ConfigTree;

namespace nCrunch.VSIntegration2010.StatusIcon
{
    /// <summary>
    /// Holds no reference to the icon itself; every display change leaves this class only as a
    /// published event.
    /// </summary>
    public class StatusIconSynchroniser
    {
        public const string Pause = "| |";

        #region Pieces

        /// <summary>
        /// Set true by SystemEnabledEvent and false by SystemDisabledEvent; while false, test-data
        /// and refresh events publish nothing, so the disabled display is not overwritten.
        /// </summary>
        private bool vsEnabled;

        /// <summary>
        /// Filled on the first Config() call and reused afterwards.
        /// </summary>
        private ICrunchConfig crunchConfig;

        #endregion

        /// <summary>
        /// The handlers run on the MessageSender thread, except the synchronisation progress
        /// handler, which runs on the UserInterface thread.
        /// </summary>
        public StatusIconSynchroniser()
        {
            // State of the VS extension
            EventRouter.SubscribeTo<SystemEnabledEvent>(e =>
            {
                // The flag is set before the initial state is published, so later test-data and
                // refresh events pass the gate in UpdateWithTaskNumbers.
                vsEnabled = true;
                UpdateWithInitialState();
            }, EventSubscriptionThread.MessageSender);

            EventRouter.SubscribeTo<SystemDisabledEvent>(UpdateWhenSystemDisabled, EventSubscriptionThread.MessageSender);


            // Spinner when synchronising
            EventRouter.SubscribeTo<SynchronisationInProgressEvent>(e =>
                                                                        {
                                                                            // The count includes the project under
                                                                            // synchronisation; for example, with TotalProjects
                                                                            // 10 and ProjectIndexUnderSynchronisation 3 it gives
                                                                            // 10 - 3 + 1 = 8.
                                                                            var remainingProjects = e.TotalProjects
                                                                                                    -
                                                                                                    e.
                                                                                                        ProjectIndexUnderSynchronisation
                                                                                                    + 1;

                                                                            // The icon text is the remaining count and the
                                                                            // status joins the index and total with fixed
                                                                            // strings; the outer circle uses the initialising
                                                                            // colour and a single build-coloured spinner is
                                                                            // shown.
                                                                            UpdateIconAndText(
                                                                                remainingProjects.ToString(),
                                                                                r.cm(-303816110) + e.ProjectIndexUnderSynchronisation +
                                                                                r.cm(-303816164) + e.TotalProjects,
                                                                                NormalTextColor(),
                                                                                CircleColor(),
                                                                                InitialisingCircleColor(),
                                                                                TaskSpinnerBuildColor());
                                                                        },
                                                                        EventSubscriptionThread.UserInterface);

            // After synchronisation the icon returns to the initial state and stays there until
            // the next test-data or refresh event.
            EventRouter.SubscribeTo<SynchronisationCompletedEvent>(e =>
                                                                       {
                                                                           UpdateWithInitialState();
                                                                       },
                                                                   EventSubscriptionThread.MessageSender);

            // Update when test data updated
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(UpdateWhenTestDataUpdated, EventSubscriptionThread.MessageSender);

            EventRouter.SubscribeTo<StatusIconNeedsRefreshEvent>(UpdateWhenStatusIconNeedsRefresh, EventSubscriptionThread.MessageSender);
        }

        private ICrunchConfig Config()
        {
            // The ServiceLocator is queried only while the cache is null, so a null result is
            // looked up again on the next call.
            return crunchConfig ?? (crunchConfig = ServiceLocator.Get<ICrunchConfig>());
        }

        /// <summary>
        /// Each colour helper builds a new LightweightColor from the current config value, so a
        /// changed setting shows on the next update.
        /// </summary>
        private LightweightColor CircleColor()
        {
            return new LightweightColor(Config().SpinnerInnerCircleColor);
        }

        private LightweightColor InnerCircleBuildFailureColor()
        {
            return new LightweightColor(Config().SpinnerBuildFailureCircleColor);
        }

        private LightweightColor InnerCircleTestFailureColor()
        {
            return new LightweightColor(Config().SpinnerTestFailureCircleColor);
        }

        private LightweightColor InitialisingCircleColor()
        {
            return new LightweightColor(Config().SpinnerInitialisingCircleColor);
        }

        private LightweightColor NormalCircleColor()
        {
            return new LightweightColor(Config().SpinnerNormalCircleColor);
        }

        private LightweightColor NormalTextColor()
        {
            return new LightweightColor(Config().SpinnerNormalTextColor);
        }

        private LightweightColor FailingTextColor()
        {
            return new LightweightColor(Config().SpinnerFailingTestsTextColor);
        }

        private LightweightColor RecentlyFailingTextColor()
        {
            return new LightweightColor(Config().SpinnerRecentlyFailingTestsTextColor);
        }

        private LightweightColor FailingBuildTextColor()
        {
            return new LightweightColor(Config().SpinnerFailingBuildTextColor);
        }

        private LightweightColor RecentlyFailingBuildTextColor()
        {
            return new LightweightColor(Config().SpinnerRecentlyFailingBuildTextColor);
        }

        private LightweightColor TestsQueuedTextColor()
        {
            return new LightweightColor(Config().SpinnerTestsQueuedTextColor);
        }

        private LightweightColor TaskSpinnerBuildColor()
        {
            return new LightweightColor(Config().SpinnerBuildTaskSpinnerColor);
        }

        private LightweightColor TaskSpinnerAnalysisColor()
        {
            return new LightweightColor(Config().SpinnerAnalysisTaskSpinnerColor);
        }

        private LightweightColor TaskSpinnerTestColor()
        {
            return new LightweightColor(Config().SpinnerTestTaskSpinnerColor);
        }

        /// <summary>
        /// Each branch publishes one display and returns, which gives build failures priority over
        /// test failures, and test failures priority over paused and queued states.
        /// </summary>
        private void UpdateWithTaskNumbers()
        {
            if (!vsEnabled)
                return;

            // Only tasks currently being processed feed the spinner colours, the summary text and
            // the pause checks below.
            var tasks = ServiceLocator.Get<IProcessingQueue>().GetTasks().Where(e=>e.IsBeingProcessed).ToList();
            var spinnerColours = AssembleTaskSpinnerColors(tasks);
            var taskSummary = AssembleTaskSummary(tasks);

            var uiSynchroniser = ServiceLocator.Get<IUIDataStore>();

            var buildFailures = new BuildFailureCount(uiSynchroniser);
            // A build failure display replaces any test failure display, even when tests are also
            // failing.
            if (buildFailures.CountOfAllBuildFailures > 0)
            {
                var text = "" + buildFailures.CountOfAllBuildFailures;
                var status = buildFailures.GetStatusString() + taskSummary;
                // The text colour is picked by recency: the recently failing colour if the build
                // has recently failed, otherwise the failing build colour.
                var textColour = buildFailures.BuildHasRecentlyFailed()
                                     ? RecentlyFailingBuildTextColor()
                                     : FailingBuildTextColor();

                UpdateIconAndText(text,
                                  status,
                                  textColour,
                                  CircleColor(),
                                  InnerCircleBuildFailureColor(),
                                  spinnerColours);

                return;
            }

            // True when any in-progress task is a build or analysis task; the test-failure and
            // queued-test displays then show a fixed string in the normal text colour instead of
            // the count.
            var pausedTasksExist = tasks.Any(e => e is BuildTask || e is AnalysisTask);

            var testFailures = new FailingTestCount(uiSynchroniser);
            if (testFailures.CountOfAllFailingTests > 0)
            {
                var count = testFailures.CountOfAllFailingTests;
                var text = count.ToString();

                UpdateIconAndText(
                    pausedTasksExist ? r.cm(-303815825) : text,
                    testFailures.GetStatusString() + taskSummary,
                    pausedTasksExist ? NormalTextColor() :
                    testFailures.HasRecentlyFailingTests() ? RecentlyFailingTextColor() : FailingTextColor(),
                    CircleColor(),
                    InnerCircleTestFailureColor(),
                    spinnerColours);

                return;
            }

            // A paused in-progress task is reached only when there are no build or test failures,
            // and it hides the queued-test count.
            if (tasks.Any(e=>e.IsPaused))
            {
                // Paused
                UpdateIconAndText(r.cm(-303815803),
                                  taskSummary,
                                  NormalTextColor(),
                                  CircleColor(),
                                  NormalCircleColor(),
                                  spinnerColours);

                return;
            }
            
            // This is a second query that is not limited to in-progress tasks; it sums the tests
            // of every test execution task not yet processed, so two such tasks holding 3 and 4
            // tests give 7.
            var testTasks = ServiceLocator.Get<IProcessingQueue>().GetTasks().OfType<TestExecutionTask>().Where(e=>!e.IsProcessed).Sum(e=>e.TestsToExecute.Count());
            if (testTasks == 0)
            {
                UpdateIconAndText(pausedTasksExist ? r.cm(-303815825) : r.cm(-303815833),
                                  taskSummary,
                                  NormalTextColor(),
                                  CircleColor(),
                                  NormalCircleColor(),
                                  spinnerColours);

                return;
            }

            // Tests queued
            var countText = testTasks.ToString();

            var text1 = pausedTasksExist ? r.cm(-303815825) : countText;
            // The boolean passed to GetSeperatingVerb is true only for more than one queued test.
            var status1 = countText + r.cm(-303815778) + StringHelper.GetSeperatingVerb(testTasks > 1) + r.cm(-303815841) + taskSummary;
            var textColour1 = pausedTasksExist ? NormalTextColor() : TestsQueuedTextColor();

            UpdateIconAndText(text1,
                              status1,
                              textColour1,
                              CircleColor(),
                              NormalCircleColor(),
                              spinnerColours);
        }

        /// <summary>
        /// Returns the same string as the initial state when there are no in-progress tasks, and
        /// one of two fixed strings when any task is paused, depending on whether unpaused tasks
        /// run alongside it.
        /// </summary>
        private string AssembleTaskSummary(IList<ProcessingTask> tasks)
        {
            if (tasks.Count == 0)
                return r.cm(-303815855);

            if (tasks.Any(e => e.IsPaused))
            {
                if (tasks.Any(e => !e.IsPaused))
                    return r.cm(-303815886);
                return r.cm(-303815943);
            }

            // Build and analysis tasks are counted together under one title.
            var building = tasks.Count(e => e is BuildTask || e is AnalysisTask);
            var testing = tasks.Count(e => e is TestExecutionTask);

            // Each non-empty category ends with text from Summarize; TrimEnd strips trailing
            // newline characters, so with 2 building and 0 testing only the building line remains
            // and nothing trails it.
            return (Summarize(r.cm(-303816004), building) + Summarize(r.cm(-303816016), testing)).TrimEnd('\n');
        }

        /// <summary>
        /// A zero count returns an empty string, which drops the category; a count of 1 uses a form
        /// without the number, and larger counts are prefixed with the number.
        /// </summary>
        private string Summarize(string title, int count)
        {
            if (count == 0)
                return string.Empty;
            if (count == 1)
                return r.cm(-303816025) + title + r.cm(-303816036);
            return count + r.cm(-303816068) + title + r.cm(-303816076);
        }

        /// <summary>
        /// Adds one colour per unpaused in-progress task, so three running builds give three build
        /// colours; other task types add nothing.
        /// </summary>
        private LightweightColor[] AssembleTaskSpinnerColors(IList<ProcessingTask> tasks)
        {
            var list = new List<LightweightColor>();
            foreach (var task in tasks.Where(e=>!e.IsPaused))
            {
                if (!task.IsBeingProcessed)
                    continue;

                if (task is BuildTask)
                    list.Add(TaskSpinnerBuildColor());
                else if (task is TestExecutionTask)
                    list.Add(TaskSpinnerTestColor());
                else if (task is AnalysisTask)
                    list.Add(TaskSpinnerAnalysisColor());
            }

            return list.ToArray();
        }

        private void UpdateWhenSystemDisabled(SystemDisabledEvent e)
        {
            // Clearing the flag first stops queued test-data or refresh events from redrawing task
            // numbers over the disabled display.
            vsEnabled = false;

            // No spinner colours are passed, so the params array is empty and no task spinners
            // show.
            UpdateIconAndText(r.cm(-303815833), r.cm(-303816173), LightweightColor.Colors.Gray, LightweightColor.Colors.White, LightweightColor.Colors.Gray);
        }

        /// <summary>
        /// Shows the initialising outer circle with no task spinners; it is used both when the
        /// system is enabled and when synchronisation completes.
        /// </summary>
        private void UpdateWithInitialState()
        {
            UpdateIconAndText(r.cm(-303815833),
                              r.cm(-303815855),
                              NormalTextColor(),
                              CircleColor(),
                              InitialisingCircleColor());
        }

        /// <summary>
        /// Every display change goes through here; the params array lets callers pass any number of
        /// spinner colours, including none.
        /// </summary>
        private void UpdateIconAndText(string text,
                                       string statusMessage,
                                       LightweightColor textColor,
                                       LightweightColor innerCircleColor,
                                       LightweightColor outerCircleColor,
                                       params LightweightColor[] taskSpinnerColours)
        {
            LightweightColor innerCircleColor1 = innerCircleColor;
            LightweightColor outerCircleColor1 = outerCircleColor;
            EventRouter.Publish(new StatusIconUpdatedEvent(new StatusIconSpecification(text,
                                                                                       statusMessage,
                                                                                       textColor,
                                                                                       innerCircleColor1,
                                                                                       outerCircleColor1,
                                                                                       taskSpinnerColours)));
        }

        /// <summary>
        /// Test-data updates and refresh requests both rebuild the display through
        /// UpdateWithTaskNumbers, which does nothing while the system is disabled.
        /// </summary>
        private void UpdateWhenTestDataUpdated(TestDataUpdatedEvent e)
        {
            UpdateWithTaskNumbers();
        }

        private void UpdateWhenStatusIconNeedsRefresh(StatusIconNeedsRefreshEvent e)
        {
            UpdateWithTaskNumbers();
        }
    }
}
