/*
 * Holds the result of an analysis task: either a list of discovered tests or a failure message,
 * plus a performance tracker, output text and a snapshot version.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.PerformanceTracking;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class AnalysisOutput : TaskOutput
    {
        /// <summary>
        /// Starts empty, so the parameterless and failure-message constructors leave
        /// DiscoveredTests non-null.
        /// </summary>
        private List<DiscoveredTest> _discoveredTests = new List<DiscoveredTest>();
        private PerfTracker _perfTracker = new PerfTracker();

        public AnalysisOutput()
        {
        }

        /// <summary>
        /// Stores the caller's list itself, not a copy; a null argument replaces the empty default.
        /// </summary>
        public AnalysisOutput(List<DiscoveredTest> discoveredTests)
        {
            DiscoveredTests = discoveredTests;
        }

        /// <summary>
        /// Only FailureMessage is set here; DiscoveredTests stays empty.
        /// </summary>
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
