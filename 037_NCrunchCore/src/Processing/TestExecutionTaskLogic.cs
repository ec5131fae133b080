/*
 * Runs pending tests for one built component in a test runner process and turns the runner's
 * output into final per-test results. PrepareForProcessing must run first, because processing,
 * completion and the environment queries all use the facilitator it creates. When a timeout
 * message arrives, processing keeps the finished results, kills the process and starts another for
 * the tests still left. Output from each pass is merged into one TestTaskOutput.
 * CompleteProcessing then adds abort or failure entries, propagates fixture failures and records
 * client-side paths of files the tests touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.Core.Settings;
using nCrunch.Core.TestManagement;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Core.Processing
{
    public class TestExecutionTaskLogic : TaskLogic
    {
        private SnapshotComponent _targetComponent;
        private ISnapshot _snapshot;
        private IList<PendingTest> _testsToExecute;
        private readonly bool _usesDebugger;
        private readonly string _testFrameworkName;
        private readonly Guid? _newProcessTag;
        private string _initialisationErrorMessage;
        private TestTaskOutput _testOutput;
        private RuntimeTaskFacilitator _facilitator;
        private ITestRunnerProcess _testRunnerProcess;
        private GridClientId _client;
        private CustomVariable[] _customEnvironmentVariables;
        /// <summary>
        /// Set by the timeout handler so the processing loop restarts instead of returning the
        /// killed pass's result.
        /// </summary>
        private bool _processTerminatedOutOfBand;
        private readonly bool _isHighPriority;
        /// <summary>
        /// Names of tests still lacking a known result; the timeout handler removes entries, and
        /// each runner pass runs only what remains.
        /// </summary>
        private HashSet<TestName> _testsLeftToExecute;
        /// <summary>
        /// Source line and class counts keyed by mapping id, read when building execution maps.
        /// </summary>
        private readonly Dictionary<int, MappingItemCounts> _mappingCountsByComponent;
        private readonly IRdiSplitSnapshot _rdiSnapshot;

        public TestExecutionTaskLogic(Guid taskId, SnapshotComponent targetComponent, ISnapshot snapshot, IList<PendingTest> testsToExecute, string testFrameworkName, bool usesDebugger, bool isHighPriority, Guid? newProcessTag, ResourceUsageStamp resourcesUsed, GridClientId client, CustomVariable[] customEnvironmentVariables, Dictionary<int, MappingItemCounts> mappingCountsByComponent, IRdiSplitSnapshot rdiSnapshot, uint threadCount)
            :base(taskId, resourcesUsed, threadCount)
        {
            _customEnvironmentVariables = customEnvironmentVariables;
            _client = client;
            _newProcessTag = newProcessTag;
            _isHighPriority = isHighPriority;
            _testFrameworkName = testFrameworkName;
            _usesDebugger = usesDebugger;
            _isHighPriority = isHighPriority;
            _testsToExecute = testsToExecute;
            _snapshot = snapshot;
            _targetComponent = targetComponent;
            _mappingCountsByComponent = mappingCountsByComponent;
            _rdiSnapshot = rdiSnapshot;
        }

        public IList<PendingTest> TestsToExecute => _testsToExecute;

        public override void PrepareForProcessing()
        {
            _facilitator = new RuntimeTaskFacilitator(_targetComponent, _targetComponent.GetFlattenedDependencies(), _snapshot);
            _facilitator.PrepareForProcessing();
        }

        public override PerfTracker GetPerfData()
        {
            return _testOutput?.PerfTracker;
        }

        public override bool DoProcessTaskAndReturnSuccessFlag()
        {
            // An out-of-date component fails the task without running anything and leaves
            // _testOutput null, so CompleteProcessing builds the results.
            if (_facilitator.Component.IsNoLongerInUse)
            {
                Logger.LogLine("Unable to execute this test task because it is out of date");
                return false;
            }


            if (_facilitator.Component.LocalBuildOutput == null)
                throw new TestExecutionException("Cannot run tests against an unbuilt component: " + _facilitator.Component);

            // An empty test list still produces a non-null, empty output, so completion takes the
            // normal path.
            if (_testsToExecute.Count == 0)
            {
                _testOutput = new TestTaskOutput(new PendingTest[0], new PerfTracker());
                return true;
            }

            _testsLeftToExecute = _testsToExecute.Select(t => t.TestName).ToHashSet();

            while (_testsLeftToExecute.Count > 0)
            {
                // The runner and framework description are resolved again on every pass of the
                // loop.
                _testRunnerProcess = ServiceLocator.Get<ITestRunnerProcess>();

                var testFramework = ServiceLocator.Get<ITestFrameworkDescriptionManager>().GetDescriptionForFramework(_testFrameworkName);

                int? processId;
                try
                {
                    processId = _testRunnerProcess.LoadTestRunnerProcessForProjectReturningProcessId(_facilitator.Component, _facilitator.ComponentsInEnvironment, new[] { testFramework }, _newProcessTag, _snapshot.SolutionFilePath, _client, _customEnvironmentVariables, _rdiSnapshot);
                }
                catch (Exception ex)
                {
                    // Kept for CompleteProcessing, which uses it as the failure text for every
                    // test when no output exists.
                    _initialisationErrorMessage = "NCrunch encountered an error while trying to construct an environment to execute this test: " + ex;

                    Logger.LogLine(LogVerbosity.Low, ex.ToString());
                    return false;
                }

                // The id can be null, and the event is published only when one is known.
                if (processId != null)
                    EventRouter.Publish(new TaskProcessIdAssignedEvent(_taskId, processId.Value, ClientDescription));

                var success = _facilitator.FacilitateRuntimeActionReturningSuccessFlag(_testRunnerProcess, () => runTests(_testRunnerProcess));

                // A timeout kill triggers another pass over the remaining tests. For example, with
                // 10 tests and 4 known results at the kill, the next pass runs the other 6.
                if (_processTerminatedOutOfBand)
                {
                    _processTerminatedOutOfBand = false;
                    continue;
                }

                return success;
            }

            // Reached only when the timeout handler has removed every test, so the task counts as
            // successful.
            return true;
        }

        private void runTests(ITestRunnerProcess runnerProcess)
        {
            var mappings = createExecutionMaps(_facilitator.ComponentsInEnvironment);

            // Sorting by the name's string form keeps the run order the same on every pass.
            var testsToExecute = _testsToExecute.Where(t => _testsLeftToExecute.Contains(t.TestName)).OrderBy(t => t.TestName.ToString()).ToList();

            var testOutput = runnerProcess.RunTests(mappings, testsToExecute, _usesDebugger, _facilitator.Component.Settings.Get(ServiceLocator.Get<CoreSettings>().ConsiderInconclusiveTestsAsPassing), _isHighPriority, handleOutOfBandMessage, ThreadCount);

            stashTestOutput(testOutput);
        }

        private void handleOutOfBandMessage(object message)
        {
            Logger.LogLine("Killing execution process to enforce test timeout");

            // Out-of-band messages are expected to be TestTaskOutput; any other type throws on the
            // cast.
            var testOutput = (TestTaskOutput)message;

            _testRunnerProcess.LogResultsFromOutput(testOutput);

            stashTestOutput(testOutput);

            // Reads the merged output, so tests with known results from earlier passes are removed
            // as well; Unknown results stay for the next pass.
            foreach (var test in _testOutput.Tests.Where(t => t.Result != ExecutedTest.ExecutionResult.Unknown))
                _testsLeftToExecute.Remove(test.TestName);

            // The flag must be set before Kill so the loop treats this pass as interrupted rather
            // than finished.
            _processTerminatedOutOfBand = true;
            _testRunnerProcess.Kill();
        }

        /// <summary>
        /// The first output becomes the accumulator, and later outputs are merged into it, so
        /// results from every pass collect in one object.
        /// </summary>
        private void stashTestOutput(TestTaskOutput testOutput)
        {
            if (_testOutput != null)
            {
                _testOutput.MergeDataFrom(testOutput);
                return;
            }

            _testOutput = testOutput;
        }

        private ComponentTestExecutionMap[] createExecutionMaps(FlattenedComponentDependencies componentsUnderTest)
        {
            // The array is indexed directly by mapping id. For ids 0, 3 and 5, the length is 6 and
            // slots 1, 2 and 4 stay null. LINQ Max throws if there are no dependencies.
            var execMaps = new ComponentTestExecutionMap[componentsUnderTest.AllDependencies.Max(x => x.MappingId) + 1];

            foreach (var component in componentsUnderTest.AllDependencies)
            {
                var mapCount = _mappingCountsByComponent.TryGet(component.MappingId);

                // A missing count is logged with the components and known ids listed, and that
                // component's slot stays null.
                if (mapCount == null)
                {
                    ServiceLocator.Get<IErrorHandler>().LogError("Cannot find map counts for component " + component.DteName + " with mapping id " + component.MappingId +
                                              ".\r\nThe following components exist in the test scope: " + componentsUnderTest.AllDependencies.Select(c => c.DteName + ":" + c.MappingId).JoinAsStrings("\r\n") +
                                              "The following component counts exist: " + _mappingCountsByComponent.Select(c => c.Key).JoinAsStrings("\r\n"));

                    continue;
                }

                // Every map receives the full test list, not only the tests left for this pass.
                var execMap = new ComponentTestExecutionMap(component.MappingId, mapCount.SourceLineCount, mapCount.ClassCount, _testsToExecute.Select(t => t.TestName).ToArray());
                execMaps[component.MappingId] = execMap;
            }

            return execMaps;
        }

        private ExecutedTest createTestIndicatingAbortAction(TestName testName)
        {
            return new ExecutedTest { TestName = testName, TraceOutput = string.Empty, Result = ExecutedTest.ExecutionResult.Abort };
        }

        public override void CompleteProcessing(bool processingSuccessful)
        {
            base.CompleteProcessing(processingSuccessful);

            _facilitator.CompleteProcessing();

            // A null output means no pass produced results, so entries are synthesised only on
            // failure; a successful run with no output is left as null.
            if (_testOutput == null)
            {
                if (!processingSuccessful)
                {
                    _testOutput = new TestTaskOutput(new PerfTracker());

                    // _wasKilled is inherited state. When it is set, every test and its fixture
                    // name get an Abort result instead of an error message.
                    if (_wasKilled)
                    {
                        foreach (var test in _testsToExecute)
                            _testOutput.AddTest(createTestIndicatingAbortAction(test.TestName));

                        // Fixture names are not de-duplicated here, so a fixture with three tests
                        // is added three times.
                        foreach (var fixture in _testsToExecute.Select(t => t.TestName.TestFixtureName))
                            _testOutput.AddTest(createTestIndicatingAbortAction(fixture));
                    }
                    else
                    {
                        // The stored initialisation error is used when there is one; otherwise the
                        // generic message is used.
                        _testOutput.AddTestsIndicatingUnexpectedFailure(_initialisationErrorMessage ?? "NCrunch was unable to retrieve a meaningful result from this test due to an unexpected error - was the execution process terminated?  The Windows Application Event Log may yield more information.", _testsToExecute.Select(t => t.TestName));
                    }
                }

                return;
            }

            if (_testOutput.InternalErrors.Count > 0)
            {
                // Covers every test and each distinct fixture name that the output lacks. Each
                // receives the internal errors joined by CRLF as its failure text.
                var testsToMarkBroken = _testsToExecute.Select(t => t.TestName).Concat(_testsToExecute.Select(t => t.TestName.TestFixtureName).Distinct()).Where(t => !_testOutput.ContainsTest(t));
                
                _testOutput.AddTestsIndicatingUnexpectedFailure(_testOutput.InternalErrors.JoinAsStrings("\r\n"), testsToMarkBroken);
            }

            // Fixture propagation runs after the broken-test entries are added, so those entries
            // take part in it.
            markChildrenOfFailingFixturesAsFailing();

            identifyForegroundFilesAccessedDuringExecution();
        }

        private void identifyForegroundFilesAccessedDuringExecution()
        {
            foreach (var test in _testOutput.Tests)
            {
                var filesAccessed = new List<FilePath>();

                // A test with no accessed-file list still gets an empty ForegroundFilesAccessed
                // list.
                if (test.WorkspaceFilesAccessed != null)
                {
                    foreach (var workspaceFilePath in test.WorkspaceFilesAccessed)
                    {
                        // Each component is checked in turn. A copied content file's client path
                        // takes precedence over a workspace member's original path. Because
                        // continue moves on to the next component, one workspace path can add
                        // several entries.
                        foreach (var component in _facilitator.ComponentsInEnvironment.AllDependencies)
                        {
                            var copiedContentFile = component.LocalBuildOutput.CopiedContentFilesByTargetFilePath.TryGet(workspaceFilePath);
                            if (copiedContentFile?.OriginalFilePathOnClient != null)
                            {
                                filesAccessed.Add(copiedContentFile.OriginalFilePathOnClient);
                                continue;
                            }

                            var originalClientMemberFilePath = component.LocalBuildOutput.Workspace.OriginalClientMemberFilePathsByWorkspaceFilePath.TryGet(workspaceFilePath);
                            if (originalClientMemberFilePath != null)
                            {
                                filesAccessed.Add(originalClientMemberFilePath);
                                continue;
                            }
                        }
                    }
                }

                test.ForegroundFilesAccessed = filesAccessed;
            }
        }

        private void markChildrenOfFailingFixturesAsFailing()
        {
            // ToDictionary throws if two fixture tests share a name.
            var topLevelTestsByName = _testOutput.Tests.Where(t => t.TestName.IsFixtureTest).ToDictionary(t => t.TestName, t => t);

            var childrenByParentPath = _testOutput.Tests.Where(t => !t.TestName.IsFixtureTest).GroupBy(t => t.TestName.TestFixtureName);

            foreach (var group in childrenByParentPath)
            {
                var parent = topLevelTestsByName.TryGet(group.Key);

                // Groups whose fixture entry is missing or did not fail are skipped.
                if (parent?.Result != ExecutedTest.ExecutionResult.Failed)
                    continue;

                // Groups where any child already failed are skipped. For example, a failed fixture
                // with children Passed and Passed has both rewritten to Failed, but with children
                // Passed and Failed nothing changes.
                if (!group.All(t => t.Result != ExecutedTest.ExecutionResult.Failed))
                    continue;

                foreach (var test in group)
                {
                    if (test.Result != ExecutedTest.ExecutionResult.Failed)
                    {
                        test.Result = ExecutedTest.ExecutionResult.Failed;
                        // The reason is prefixed to the existing trace output so the child's own
                        // output is kept.
                        test.TraceOutput = "The parent fixture of this test experienced a failure during test execution\r\n\r\n" + test.TraceOutput;
                    }
                }
            }
        }

        /// <summary>
        /// Drops references to the component, snapshot, tests, output, facilitator and runner; the
        /// accessors that read these fields will not work afterwards.
        /// </summary>
        public override void Free()
        {
            Logger.LogLine("Freeing up test execution components");

            _targetComponent = null;
            _snapshot = null;
            _testsToExecute = null;
            _testOutput = null;
            _facilitator = null;
            _testRunnerProcess = null;
        }

        public Dictionary<MemberId, int> GetCompiledFileVersionsFromTestEnvironment()
        {
            // Maps each compiled file's member id to its version across all components.
            // ToDictionary throws if a member id appears twice.
            var fileVersions = _facilitator.ComponentsInEnvironment.AllDependencies.SelectMany(x => x.LocalBuildOutput.CompiledFiles).ToDictionary(c => c.SnapshotComponentMemberId, c => c.SnapshotComponentMemberVersion);
            return fileVersions;
        }

        public int SnapshotVersion => _facilitator.SnapshotVersion;
        public TestTaskOutput TestOutput => _testOutput;
        public SnapshotComponent TargetComponent => _targetComponent;

        public override string ToString()
        {
            return string.Format("Executing {1} test(s) in {0}", _targetComponent.DteName, _testsToExecute.Count);
        }

        public override void Kill()
        {
            // The base kill runs first, and then the runner process is terminated directly.
            base.Kill();
            _testRunnerProcess.Kill();
        }

        public override bool IsPrimaryTask => true;
    }
}
