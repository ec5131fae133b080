/*
 * Serializable record of one test's run: outcome, parsed exceptions, execution time, trace output,
 * exception wording, files accessed, timeout, settings and display data. The exception list is
 * created with the object and cannot be replaced; every other member can be set freely by whatever
 * fills in the result.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class ExecutedTest
    {
        /// <summary>
        /// Several names share one value, so Ignored, Unknown and NotPerformed all equal NotRun.
        /// Calling ToString on such a value may print any one of its names.
        /// </summary>
        public enum ExecutionResult : int
        {
            NotRun = 0,
            Pass = 1,
            Fail = 2,
            Aborted = 3,
            Inconclusive = 4,

            // The names other parts use for the same results. A test keeps NotRun (Unknown) until
            // its framework reports on it, and is run again by a restarted runner while it does.
            Unknown = NotRun,
            NotPerformed = NotRun,
            Ignored = NotRun,
            Passed = Pass,
            Failed = Fail,
            TestFailed = Fail,
            Abort = Aborted
        }

        public ExecutionResult Result { get; set; }
        public List<ParsedException> Exceptions { get { return _exceptions; } }
        public ExceptionWording ExceptionWording { get; set; }
        public TestName TestName { get; set; }
        public TimeSpan TestExecutionTime { get; set; }
        public string TraceOutput { get; set; }
        public bool WasRunWithDebuggerAttached { get; set; }
        public string LongDisplayName { get; set; }
        public PerfTracker PerfTracker { get; set; }
        public ClassMethodSignature ClassMethod { get; set; }
        public List<FilePath> WorkspaceFilesAccessed { get; set; }
        public List<FilePath> ForegroundFilesAccessed { get; set; }
        public Timeout FrameworkTimeout { get; set; }
        public string RdiStorageId { get; set; }
        public Dictionary<string, string> SettingOverrides { get; set; }

        /// <summary>
        /// Readonly, so callers add to this list rather than replacing it.
        /// </summary>
        private readonly List<ParsedException> _exceptions = new List<ParsedException>();
        
        public override string ToString()
        {
            // A result without a name prints "(null)" instead of throwing.
            if (TestName == null)
                return "(null)";

            return String.Format("Test Result Details - \nTestFixtureName: {0} \nTestName: {1} \nResult: {2}\n\n", TestName.FixtureNameWithParameters, TestName.TestNameWithParameters, Result);
        }
    }
}
