/*
 * Declares the read-write configuration contract for workspace path, thread and test-runner pool
 * sizes, build delay, build and test process memory limits, logging, update checks, CPU core
 * assignment, hidden warnings, and the styles and colors of coverage markers, the spinner and tool
 * windows. Loading goes through LoadFromFile and SetConfigFilePath, and a Begin/End method pair
 * covers unpersisted updates of properties.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;

namespace nCrunch.Core.Configuration
{
	public interface ICrunchConfig
	{
		string WorkspaceBasePath { get; set; }
		int MaxNumberOfProcessingThreads { get; set; }
		int FastLaneThreads { get; set; }
		int FastLaneThresholdInMilliseconds { get; set; }
		int MaxTestRunnerProcessesToPool { get; set; }
		int SlidingBuildDelayInMilliseconds { get; set; }
		/// <summary>
		/// Memory limits are long while the other sizes are int, so they can go past the 32-bit
		/// limit of about 2.1 billion.
		/// </summary>
		long BuildProcessMemoryLimit { get; set; }
		long TestProcessMemoryLimit { get; set; }
		LogVerbosity LogVerbosity { get; set; }
		void LoadFromFile();
		void SetConfigFilePath(string configFilePath);
		bool LogToOutputWindow { get; set; }
		bool UseHostedTaskRunner { get; set; }
		bool TerminateTestRunnerTasksOnExecutionComplete { get; set; }
		bool CheckForUpdates { get; set; }
		/// <summary>
		/// Core assignments are plain strings, so their format and parsing are left to
		/// implementers.
		/// </summary>
		string CPUCoresAssignedToNCrunch { get; set; }
		string CPUCoresAssignedToVisualStudio { get; set; }
		string[] HiddenWarnings { get; set; }
		
		CoverageMarkerStyle CoverageMarkerStyle { get; set; }
		/// <summary>
		/// Colors are held as int values rather than as a color type.
		/// </summary>
		int MarkerColorNoCoverage { get; set; }
		int MarkerColorPoorPerformance { get; set; }
		int MarkerColorPassingCoverage { get; set; }
		int MarkerColorFailingCoverage { get; set; }
		int MarkerPerformanceDisplaySensitivity { get; set; }
		PerformanceAggregationType MarkerPerformanceAggregationType { get; set; }

		int SpinnerInnerCircleColor { get; set; }

		int SpinnerBuildFailureCircleColor { get; set; }
		int SpinnerTestFailureCircleColor { get; set; }
		int SpinnerInitialisingCircleColor { get; set; }
		int SpinnerNormalCircleColor { get; set; }

		int SpinnerNormalTextColor { get; set; }
		int SpinnerFailingBuildTextColor { get; set; }
		int SpinnerRecentlyFailingBuildTextColor { get; set; }
		int SpinnerFailingTestsTextColor { get; set; }
		int SpinnerRecentlyFailingTestsTextColor { get; set; }
		int SpinnerTestsQueuedTextColor { get; set; }

		int SpinnerBuildTaskSpinnerColor { get; set; }
		int SpinnerAnalysisTaskSpinnerColor { get; set; }
		int SpinnerTestTaskSpinnerColor { get; set; }

		int ToolWindowBackgroundColor { get; set; }
		int ToolWindowTextColor { get; set; }
		int ToolWindowOutputBackgroundColor { get; set; }
		int ToolWindowOutputTextColor { get; set; }
		int FileVersion { get; set; }

		void BeginUnpersistedUpdateOfProperties();
		void EndUnpersistedUpdateOfProperties();
	}
}
