/*
 * An immutable snapshot of the engine's state for the status icon. Alongside the icon appearance
 * passed to the base class, it carries a message, test and task counts, grid server counts and
 * thread limits. It derives free-thread figures from these values and builds short text notes. Two
 * shared static instances cover the terminated and disabled engine states.
 */
using System;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.Client.UI.EngineState
{
    [Serializable]
    public class EngineStateSummary : StatusIconState
    {
        /// <summary>
        /// The ready-made terminated and disabled states use empty count objects, an empty spinner
        /// color array and zero for every thread and server figure.
        /// </summary>
        public static EngineStateSummary EngineTerminatedFailure = new EngineStateSummary("E", "The NCrunch engine process was terminated unexpectedly", new StatusTestCounts(), new StatusTaskCounts(), LightweightColor.Colors.BlendedRed, LightweightColor.Colors.White, LightweightColor.Colors.Gray, new LightweightColor[0], 0, 0, 0, 0, 0);
        public static EngineStateSummary EngineDisabled = new EngineStateSummary("N", "NCrunch engine is disabled", new StatusTestCounts(), new StatusTaskCounts(), LightweightColor.Colors.Gray, LightweightColor.Colors.White, LightweightColor.Colors.Gray, new LightweightColor[0], 0, 0, 0, 0, 0);

        public EngineStateSummary(string text, string message, StatusTestCounts testCounts, StatusTaskCounts taskCounts,
            LightweightColor textColor, LightweightColor innerCircleColor, LightweightColor outerCircleColor,
            LightweightColor[] spinnerColors, int activeGridServers, int totalGridServers, 
            int maxProcessingThreads, int fastLaneThreads,
            int totalTasksForOtherUsers) :
            base(text, textColor, innerCircleColor, outerCircleColor, spinnerColors)
        {
            Message = message;
            TestCounts = testCounts;
            TaskCounts = taskCounts;
            ActiveGridServers = activeGridServers;
            TotalGridServers = totalGridServers;
            MaxProcessingThreads = maxProcessingThreads;
            FastLaneThreads = fastLaneThreads;
            // The argument named for tasks is stored as the threads running for other users.
            // AvailableThreads subtracts it from the thread limit.
            TotalThreadsRunningForOtherUsers = totalTasksForOtherUsers;
        }

        public string Message { get; private set; }

        public StatusTestCounts TestCounts { get; private set; }
        public StatusTaskCounts TaskCounts { get; private set; }
        public int ActiveGridServers { get; private set; }
        public int TotalGridServers { get; private set; }
        public int TotalThreadsRunningForOtherUsers { get; private set; }
        public int MaxProcessingThreads { get; private set; }
        public int FastLaneThreads { get; private set; }

        /// <summary>
        /// This can go below zero when threads in progress plus threads shared with other users
        /// exceed the limit. For example, a limit of 8 with 3 threads in progress and 1 shared
        /// gives 4.
        /// </summary>
        public int AvailableThreads => MaxProcessingThreads -
                                       TaskCounts.TotalThreadsInProgress -
                                       TotalThreadsRunningForOtherUsers;

        /// <summary>
        /// Keeps FastLaneThreads back from general use and clamps at zero. With 4 available and 2
        /// fast-lane threads this gives 2. With 1 available and 2 fast-lane threads it gives 0.
        /// </summary>
        public int AvailableNonFastLaneThreads => Math.Max(AvailableThreads - FastLaneThreads, 0);

        /// <summary>
        /// Whatever the clamp left unassigned goes to the fast lane. With 4 available and 2
        /// fast-lane threads this gives 2. With 1 available and 2 fast-lane threads it gives 1.
        /// With AvailableThreads negative it equals AvailableThreads.
        /// </summary>
        public int AvailableFastLaneThreads => AvailableThreads - AvailableNonFastLaneThreads;

        public string GetProcessingThreadsNote()
        {
            // Builds up the note piece by piece. A comma goes before each piece only once some
            // text is already there, so a piece with a zero count adds nothing.
            string note = "";
            if (TaskCounts.BuildTasksInProgress > 0)
                note = TaskCounts.BuildTasksInProgress + " build task".PluraliseWhere(TaskCounts.BuildTasksInProgress > 1);

            if (TaskCounts.AnalysisTasksInProgress > 0)
                note += (note == "" ? "" : ", ") + TaskCounts.AnalysisTasksInProgress + " analysis task".PluraliseWhere(TaskCounts.AnalysisTasksInProgress > 1);

            if (TaskCounts.TestTasksInProgress > 0)
                note += (note == "" ? "" : ", ") + TaskCounts.TestTasksInProgress + " test task".PluraliseWhere(TaskCounts.TestTasksInProgress > 1);

            // When the test thread count differs from the test task count, the thread count is
            // added in parentheses with no comma. It lands directly after whatever text came
            // before.
            if (TaskCounts.TestThreadsInProgress != TaskCounts.TestTasksInProgress)
                note += " (" + TaskCounts.TestThreadsInProgress + " thread".PluraliseWhere(TaskCounts.TestThreadsInProgress > 1) + ")";

            if (TotalThreadsRunningForOtherUsers > 0)
                note += (note == "" ? "" : ", ") + TotalThreadsRunningForOtherUsers + " grid shared";
            
            // An empty note means no build, analysis or test tasks and no shared grid threads, so
            // a fixed phrase is returned in its place.
            if (note == "")
                return "no tasks in progress";

            return note;
        }

        /// <summary>
        /// Both test-result notes pass the matching total from TestCounts to TestResultsSummariser.
        /// </summary>
        public string GetTestResultsFailureNote()
        {
            return TestResultsSummariser.GetTestResultsFailureNote(TestCounts.CountOfAllFailingTests);
        }

        public string GetTestResultsPassingNote()
        {
            return TestResultsSummariser.GetTestResultsPassingNote(TestCounts.CountOfAllPassingTests);
        }
    }
}
