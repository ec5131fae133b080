/*
 * A serializable bundle of the inputs for one test execution task: the framework description,
 * per-component execution maps, the tests to run, behaviour flags, the IDE version, a perf
 * tracker, a task log id and the allowed CPU core ids. Every value is supplied through the public
 * constructor. After construction, only AllowedCpuCoreIds can be changed from outside the class,
 * while the other members are read-only. Dimensions is worked out on every read from the current
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class TestExecutionParameters
    {
        private ComponentTestExecutionMap[] _executionMaps;
        private List<PendingTest> _testsToRun;
        private bool _considerInconclusiveTestsAsPassing;
        private IDEVersion _ideVersion;
        private TestFrameworkDescription _testFrameworkDescription;
        private TaskLogId _taskLogId;

        /// <summary>
        /// Private, so code outside the class cannot create an instance with no values set.
        /// </summary>
        private TestExecutionParameters() { }

        public TestExecutionParameters(TestFrameworkDescription testFrameworkDescription, ComponentTestExecutionMap[] executionMaps, List<PendingTest> testsToRun, bool considerInconclusiveTestsAsPassing, bool verifyReferenceResolution, bool trackFileDependencies, bool isHighPriority, IDEVersion ideVersion, PerfTracker perfTracker, TaskLogId taskLogId, int[] allowedCpuCoreIds)
        {
            _testFrameworkDescription = testFrameworkDescription;
            _ideVersion = ideVersion;
            _considerInconclusiveTestsAsPassing = considerInconclusiveTestsAsPassing;
            _testsToRun = testsToRun;
            _executionMaps = executionMaps;
            _taskLogId = taskLogId;
            VerifyReferenceResolution = verifyReferenceResolution;
            PerfTracker = perfTracker;
            TrackFileDependencies = trackFileDependencies;
            IsHighPriority = isHighPriority;
            AllowedCpuCoreIds = allowedCpuCoreIds;
        }

        /// <summary>
        /// The only member that code outside the class can change after construction.
        /// </summary>
        public int[] AllowedCpuCoreIds { get; set; }

        public bool IsHighPriority { get; private set; }

        public TaskLogId TaskLogId => _taskLogId;

        public TestFrameworkDescription TestFrameworkDescription => _testFrameworkDescription;

        public ComponentTestExecutionMap[] ExecutionMaps => _executionMaps;

        public List<PendingTest> TestsToRun => _testsToRun;

        public bool ConsiderInconclusiveTestsAsPassing => _considerInconclusiveTestsAsPassing;

        public bool VerifyReferenceResolution { get; private set; }
        public bool TrackFileDependencies { get; private set; }

        /// <summary>
        /// A test with a null name or a null dimension counts as "". Duplicates are dropped with
        /// their first position kept. For example, tests with "x64", a null name, "x64" and "x86"
        /// give ["x64","","x86"], which is then passed to JoinAsStrings with ";".
        /// </summary>
        public string Dimensions => _testsToRun.Select(z => z.TestName?.DuplicatedDimension ?? "").Distinct().JoinAsStrings(";");

        public IDEVersion IdeVersion => _ideVersion;

        public PerfTracker PerfTracker { get; private set; }
    }
}
