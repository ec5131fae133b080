/*
 * Holds a read-only snapshot of the engine's state for the status icon: display text and message,
 * colours for the text, circles and spinner, test and task counts, grid server counts and thread
 * limits. The constructor sets every value once through private setters, so the public properties
 * can only be read. Two static presets describe a stopped engine and a disabled engine. Derived
 * members split the free processing threads between fast-lane and normal work, and build short
 * notes about running tasks and test results.
 */
using System;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Model;
using nCrunch.TaskRunner;
using nCrunch.TestExecution;

namespace nCrunch.Client.UI.StatusIcon
{
	[Serializable]
	public class EngineStateSummary
	{
		public static EngineStateSummary EngineTerminatedFailure;
		public static EngineStateSummary EngineDisabled;

		private string text;
		private string message;
		private LightweightColor textColor;
		private LightweightColor innerCircleColor;
		private LightweightColor outerCircleColor;
		private LightweightColor[] spinnerColors;
		private StatusTestCounts testCounts;
		private StatusTaskCounts taskCounts;
		private int activeGridServers;
		private int totalGridServers;
		private int totalTasksRunningForOtherUsers;
		private int maxProcessingThreads;
		private int fastLaneThreads;

		public EngineStateSummary(string text, string message, StatusTestCounts testCounts, StatusTaskCounts taskCounts, LightweightColor textColor, LightweightColor innerCircleColor, LightweightColor outerCircleColor, LightweightColor[] spinnerColors, int activeGridServers, int totalGridServers, int maxProcessingThreads, int fastLaneThreads, int totalTasksForOtherUsers)
		{
			// Arguments are stored as given with no checks, so null strings, arrays or count
			// objects pass straight through to the properties.
			SetText(text);
			SetTextColor(textColor);
			SetInnerCircleColor(innerCircleColor);
			SetOuterCircleColor(outerCircleColor);
			SetSpinnerColors(spinnerColors);
			SetMessage(message);
			SetTestCounts(testCounts);
			SetTaskCounts(taskCounts);
			SetActiveGridServers(activeGridServers);
			SetTotalGridServers(totalGridServers);
			SetMaxProcessingThreads(maxProcessingThreads);
			SetFastLaneThreads(fastLaneThreads);
			SetTotalTasksRunningForOtherUsers(totalTasksForOtherUsers);
		}

		static EngineStateSummary()
		{
			// Both presets use new zeroed count objects, zero grid servers and threads, and an
			// empty spinner colour array rather than null. They differ only in text, message and
			// text colour.
			EngineTerminatedFailure = new EngineStateSummary("Engine Stopped", "Engine terminated after unexpected error", new StatusTestCounts(), new StatusTaskCounts(), LightweightColor.Colors.BlendedRed, LightweightColor.Colors.White, LightweightColor.Colors.Gray, new LightweightColor[0], 0, 0, 0, 0, 0);
			EngineDisabled = new EngineStateSummary("Engine Disabled", "Engine disabled", new StatusTestCounts(), new StatusTaskCounts(), LightweightColor.Colors.Gray, LightweightColor.Colors.White, LightweightColor.Colors.Gray, new LightweightColor[0], 0, 0, 0, 0, 0);
		}

		public string Text
		{
			get { return text; }
		}

		private void SetText(string value)
		{
			text = value;
		}

		public string Message
		{
			get { return message; }
		}

		private void SetMessage(string value)
		{
			message = value;
		}

		public LightweightColor TextColor
		{
			get { return textColor; }
		}

		private void SetTextColor(LightweightColor value)
		{
			textColor = value;
		}

		public LightweightColor InnerCircleColor
		{
			get { return innerCircleColor; }
		}

		private void SetInnerCircleColor(LightweightColor value)
		{
			innerCircleColor = value;
		}

		public LightweightColor OuterCircleColor
		{
			get { return outerCircleColor; }
		}

		private void SetOuterCircleColor(LightweightColor value)
		{
			outerCircleColor = value;
		}

		public LightweightColor[] SpinnerColors
		{
			get { return spinnerColors; }
		}

		private void SetSpinnerColors(LightweightColor[] value)
		{
			spinnerColors = value;
		}

		public StatusTestCounts TestCounts
		{
			get { return testCounts; }
		}

		private void SetTestCounts(StatusTestCounts value)
		{
			testCounts = value;
		}

		public StatusTaskCounts TaskCounts
		{
			get { return taskCounts; }
		}

		private void SetTaskCounts(StatusTaskCounts value)
		{
			taskCounts = value;
		}

		public int ActiveGridServers
		{
			get { return activeGridServers; }
		}

		private void SetActiveGridServers(int value)
		{
			activeGridServers = value;
		}

		public int TotalGridServers
		{
			get { return totalGridServers; }
		}

		private void SetTotalGridServers(int value)
		{
			totalGridServers = value;
		}

		public int TotalTasksRunningForOtherUsers
		{
			get { return totalTasksRunningForOtherUsers; }
		}

		private void SetTotalTasksRunningForOtherUsers(int value)
		{
			totalTasksRunningForOtherUsers = value;
		}

		public int MaxProcessingThreads
		{
			get { return maxProcessingThreads; }
		}

		private void SetMaxProcessingThreads(int value)
		{
			maxProcessingThreads = value;
		}

		public int FastLaneThreads
		{
			get { return fastLaneThreads; }
		}

		private void SetFastLaneThreads(int value)
		{
			fastLaneThreads = value;
		}

		public int AvailableThreads
		{
			// Threads left after this user's in-progress tasks and the tasks running for other
			// users; for example, 8 max, 3 in progress and 1 for others gives 4. The result is not
			// floored, so it goes below zero when the tasks exceed the maximum.
			get { return MaxProcessingThreads - TaskCounts.TotalTasksInProgress - TotalTasksRunningForOtherUsers; }
		}

		public int AvailableNonFastLaneThreads
		{
			// Threads left once the fast-lane share is set aside, floored at zero. With 4
			// available and 2 fast-lane threads this is 2, and with 1 available it is 0.
			get { return Math.Max(AvailableThreads - FastLaneThreads, 0); }
		}

		public int AvailableFastLaneThreads
		{
			// Whatever the non-fast-lane share does not take. Continuing the examples, 4 − 2 gives
			// 2 and 1 − 0 gives 1, so fast-lane work keeps the last free threads.
			get { return AvailableThreads - AvailableNonFastLaneThreads; }
		}

		public string GetProcessingThreadsNote()
		{
			// Builds the note from up to four parts in a fixed order: builds, analysis, test
			// explorer runs, then tasks for others. Each part is added only when its count is
			// above zero.
			var buildNote = string.Empty;
			if (TaskCounts.BuildTasksInProgress > 0)
				buildNote = TaskCounts.BuildTasksInProgress + "Build".PluraliseWhere(TaskCounts.BuildTasksInProgress > 1);

			if (TaskCounts.AnalysisTasksInProgress > 0)
				buildNote = buildNote + (buildNote == string.Empty ? string.Empty : ", ") + TaskCounts.AnalysisTasksInProgress +
				            "Analysis".PluraliseWhere(TaskCounts.AnalysisTasksInProgress > 1);

			if (TaskCounts.TestTasksInProgress > 0)
				buildNote = buildNote + (buildNote == string.Empty ? string.Empty : ", ") + TaskCounts.TestTasksInProgress +
				            "Test Explorer Run".PluraliseWhere(TaskCounts.TestTasksInProgress > 1);

			if (TotalTasksRunningForOtherUsers > 0)
				buildNote = buildNote + (buildNote == string.Empty ? string.Empty : ", ") + TotalTasksRunningForOtherUsers + " for others";

			// Falls back to "Idle" when no part was added, that is, when every count is zero or
			// below.
			return buildNote != string.Empty ? buildNote : "Idle";
		}

		public string GetTestResultsFailureNote()
		{
			// Both test notes pass the matching total from TestCounts to TestResultsSummariser,
			// which supplies the wording.
			return TestResultsSummariser.GetTestResultsFailureNote(TestCounts.CountOfAllFailingTests);
		}

		public string GetTestResultsPassingNote()
		{
			return TestResultsSummariser.GetTestResultsPassingNote(TestCounts.CountOfAllPassingTests);
		}
	}
}
