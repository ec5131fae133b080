/*
 * Carries the result of an analysis task: either a list of discovered tests or a failure message,
 * together with a performance tracker, output text and a snapshot version.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.PerformanceTracking;

namespace nCrunch.TestExecution
{
	[Serializable]
	public class AnalysisOutput : TaskOutput
	{
		/// <summary>
		/// Starts as an empty list, so a result built with the failure-message constructor reports
		/// zero tests rather than null.
		/// </summary>
		private List<DiscoveredTest> _discoveredTests = new List<DiscoveredTest>();
		private PerfTracker _perfTracker = new PerfTracker();

		public AnalysisOutput()
		{
		}

		public AnalysisOutput(List<DiscoveredTest> discoveredTests)
		{
			DiscoveredTests = discoveredTests;
		}

		public AnalysisOutput(string failureMessage)
		{
			FailureMessage = failureMessage;
		}

		public List<DiscoveredTest> DiscoveredTests
		{
			get { return _discoveredTests; }
			set { _discoveredTests = value; }
		}

		public PerfTracker PerfTracker
		{
			get { return _perfTracker; }
			set { _perfTracker = value; }
		}

		public string FailureMessage { get; set; }

		public string OutputText { get; set; }

		public int SnapshotVersion { get; set; }
	}
}
