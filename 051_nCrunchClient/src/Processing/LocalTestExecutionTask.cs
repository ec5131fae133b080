/*
 * Runs one pipelined set of tests for a single component on the local machine, as a task in the
 * processing queue. Priority, risk, expected time, capabilities, target node and resource use are
 * all read from the wrapped PipelinedTestSet, and the setters for priority, risk, expected time
 * and capabilities throw. PrepareForProcessing has to run before the task executes: it pins the
 * task to the local node, builds the pending tests and per-component mapping data, stores retained
 * state under the task id, creates the TestExecutionTaskLogic and publishes a start event. Both
 * success and failure then go through completeExecution, which adds warnings and discovery
 * mismatches to the output, applies it and hands it to TaskCompletionHandler, and only after that
 * is the logic freed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Settings;
using nCrunch.Client.TestPipeline;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.Processing
{
    public class LocalTestExecutionTask : LocalProcessingTask
    {
        /// <summary>
        /// Stays null until PrepareForProcessing, and KillTask, CompleteProcessing and both After*
        /// callbacks dereference it, so they depend on preparation having run.
        /// </summary>
        TestExecutionTaskLogic _logic;
        readonly PipelinedTestSet _pipelinedTestSet;
        /// <summary>
        /// Captured during preparation, so later callers of GetComponentsInTaskEnvironment see the
        /// same component set the mapping dictionaries were built from.
        /// </summary>
        FlattenedComponentDependencies _componentsInTestEnvironment;

        public LocalTestExecutionTask(SnapshotComponent targetComponent, PipelinedTestSet pipelinedTestSet, Guid? newProcessTag = null) : base(targetComponent)
        {
            _pipelinedTestSet = pipelinedTestSet;
            NewProcessTag = newProcessTag;
        }

        public override bool IsPrimaryTask => true;

        public override string Name
        {
            get
            {
                // The node comes from the test set, so a name such as "Run tests from X on <node>"
                // changes once preparation sets the node to local.
                if (GridNodeToExecuteOn == null)
                    return "Run tests from " + TargetComponent.DteName;
                return "Run tests from " + TargetComponent.DteName + " on " + GridNodeToExecuteOn;
            }
        }

        public override ulong? ComparisonHash => null;

        protected override void KillTask()
        {
            _logic.Kill();
            // The ids are enumerated lazily from the groups held at the moment of the kill.
            EventRouter.Publish(new TestTaskKilledEvent(TestIdsToExecute.ToArray()));
        }

        public override bool MatchesFilter(SelectorNode filter)
        {
            return _pipelinedTestSet.MatchesFilter(filter);
        }

        public override LocalProcessingTask SplitUsingFilter(SelectorNode filter)
        {
            // A null result means nothing matched, and the caller gets null instead of an empty
            // task; otherwise the new task keeps this task's process tag and stretch flag.
            var matchingTestSet = _pipelinedTestSet.SplitOutTestsThatDoNotMatchFilter(filter);
            if (matchingTestSet == null)
                return null;

            return new LocalTestExecutionTask(TargetComponent, matchingTestSet, NewProcessTag)
            {
                IsStretchTarget = IsStretchTarget
            };
        }

        public override bool IsTrackedForPerformance => true;

        public void RecalculatePriority()
        {
            _pipelinedTestSet.CalculateTaskPriority();
        }

        public override int RiskContribution
        {
            get => _pipelinedTestSet.RiskContribution;
            // These values are derived from the test set, so assigning them here is rejected.
            set => throw new NotSupportedException();
        }

        public int TestCount => _pipelinedTestSet.TestCount;
        
        public IList<TestPipelineGroup> TestGroupsToExecute => _pipelinedTestSet.TestGroups;

        /// <summary>
        /// Re-evaluated on every enumeration, so it reflects groups that TryAddTests or
        /// RemoveTestGroup added or removed afterwards.
        /// </summary>
        public IEnumerable<TestName> TestIdsToExecute =>
            TestGroupsToExecute
                .SelectMany(testGroup => testGroup.Tests)
                .Select(t => t.TestName);

        public override CapabilitySet RequiredCapabilities
        {
            get => _pipelinedTestSet.RequiredCapabilities;
            set => throw new NotSupportedException();
        }

        public string TestFrameworkName => _pipelinedTestSet.TestFrameworkName;
        public override bool UsesDebugger => _pipelinedTestSet.UsesDebugger;

        public override GridNodeId GridNodeToExecuteOn
        {
            get => _pipelinedTestSet.NodeToExecuteOn;
            set => _pipelinedTestSet.NodeToExecuteOn = value;
        }

        public override bool IsStretchTarget => _pipelinedTestSet.IsStretchTarget || base.IsStretchTarget;

        public override ResourceUsageStamp ResourcesUsed => _pipelinedTestSet.GetResourcesUsed();

        public override int Priority
        {
            get => _pipelinedTestSet.TaskPriority;
            set => throw new NotSupportedException();
        }

        public override TimeSpan ExpectedExecutionTime
        {
            get => _pipelinedTestSet.TotalExpectedExecutionTime;
            set => throw new NotSupportedException();
        }

        public override IProcessingQueue Queue
        {
            get => base.Queue;
            set
            {
                // The lambda reads Queue each time it is called, so priority changes in the test
                // set are reported to whichever queue is current, including the one assigned on
                // the next line.
                _pipelinedTestSet.OnPriorityChanged = () => Queue.TaskPriorityChanged(this);
                base.Queue = value;
            }
        }

        public Guid? NewProcessTag { get; private set; }

        public override void PrepareForProcessing()
        {
            base.PrepareForProcessing();
            // Overwrites any grid node held in the test set, because this task always executes
            // locally.
            GridNodeToExecuteOn = GridNodeId.Local;

            var modelDataStore = ServiceLocator.Get<IModelDataStore>();

            // Tests the model data store no longer knows are dropped, so the started event and the
            // logic can hold fewer tests than TestCount.
            var tests = TestGroupsToExecute
                .SelectMany(testGroup => testGroup.Tests)
                .Where(t => modelDataStore.GetTest(t.TestName) != null)
                .Select(t => t.CreatePendingTest())
                .ToArray();

            _componentsInTestEnvironment = GetComponentsInTaskEnvironment();
            
            // Keyed by UniqueName, the next two by MappingId; ToDictionary throws if two
            // dependencies share a key.
            var assemblyClassMethodData = _componentsInTestEnvironment.AllDependencies.ToDictionary(
                c => c.UniqueName,
                c => c.LocalBuildOutput.ClassMethodData);

            var mapData = _componentsInTestEnvironment.AllDependencies.ToDictionary(
                c => c.MappingId,
                c => new ComponentMappingData(c.LocalBuildOutput.SourceLineMap, c.LocalBuildOutput.InstrumentationOutput));

            // Built from the mapData entries, so mapData must be complete first.
            var mapCounts = _componentsInTestEnvironment.AllDependencies.ToDictionary(
                c => c.MappingId,
                c => new MappingItemCounts(mapData[c.MappingId]));

            // The value is null for a component that has no instrumentation output.
            var rdiMetaData = _componentsInTestEnvironment.AllDependencies.ToDictionary(
                c => c.UniqueName,
                c => c.LocalBuildOutput.InstrumentationOutput?.RdiStructure);

            // Stored under TaskId, keeping the class/method, source map and RDI data for this
            // task's id.
            ServiceLocator.Get<TestExecutionTaskStateRetainer>().StoreStateForTestTask(
                TaskId, 
                new TestTaskRetainedState(assemblyClassMethodData, mapData, rdiMetaData));
            
            // ResourcesUsed, ContainsHighPriorityTests and the custom environment variables are
            // read once here, so later changes to them do not reach the logic.
            _logic = new TestExecutionTaskLogic(_taskId, TargetComponent, ServiceLocator.Get<ISnapshot>(), tests, TestFrameworkName, UsesDebugger, ContainsHighPriorityTests, NewProcessTag, ResourcesUsed, 
                GridClientId.Local, 
                ServiceLocator.Get<ClientSettings>().CustomEnvironmentVariables.Get(), 
                mapCounts, 
                ServiceLocator.Get<IRdiLocalDataResolver>().SplitSnapshot, 
                ThreadCount);

            _logic.PrepareForProcessing();

            EventRouter.Publish(
                new TestExecutionStartedEvent(TargetComponent, tests.Select(t => t.TestName).ToArray(), _logic.SnapshotVersion, GridNodeId.Local, TaskId));
        }

        /// <summary>
        /// Only the first group's flag is examined; an empty group list gives false.
        /// </summary>
        public bool ContainsHighPriorityTests =>
            TestGroupsToExecute.Count > 0 && TestGroupsToExecute.First().ExecuteWithHighPriority;

        protected override TaskLogic Logic => _logic;

        public override bool IsTimeCritical
        {
            get
            {
                if (ContainsHighPriorityTests)
                    return true;

                // With a threshold of 1000 ms, a task expected to take 800 ms counts as time
                // critical and 1200 ms does not, unless it holds high-priority tests.
                return ExpectedExecutionTime.TotalMilliseconds < 
                    ServiceLocator.Get<ClientSettings>().FastLaneThresholdInMilliseconds.Get();
            }
        }

        public override void CompleteProcessing(bool processingSuccessful)
        {
            // The logic completes first and the base class afterwards; the log line counts groups,
            // not single tests.
            _logic.CompleteProcessing(processingSuccessful);

            if (processingSuccessful)
                Logger.LogLine(LogVerbosity.Debug,
                    "Successfully completed execution of " + TestGroupsToExecute.Count + " tests on local machine");

            base.CompleteProcessing(processingSuccessful);
        }

        void addLongRunningTestsWarningIfNecessary(TestTaskOutput output)
        {
            var clientSettings = ServiceLocator.Get<ClientSettings>();

            // Parallel execution counts only when it is enabled and more than one processing
            // thread is allowed.
            var isCurrentlyParallelRuningOnThisMachine = clientSettings.AllowParallelTestExecution.Get() &&
                                                         ServiceLocator.Get<CoreSettings>()
                                                                       .MaxNumberOfProcessingThreads.Get() > 1;

            var isDistributing = clientSettings.GridServerReferencesForComputer.Get().Length > 0 ||
                                 clientSettings.GridServerReferencesForSolution.Get().Length > 0;

            // When tests can already run in parallel or across grid servers the warning does not
            // apply, so any earlier one is removed from the output.
            if (isCurrentlyParallelRuningOnThisMachine || isDistributing)
            {
                output.RemovedWarnings.Add(Warnings.LongRunningTestsWithoutParallelExecution.Id);
                return;
            }

            // Twenty-five seconds: for example, a 30-second test on a single-threaded machine with
            // no grid servers adds the warning.
            var threshold = new TimeSpan(0,0,25);
            if (output.Tests.Any(t => t.TestExecutionTime > threshold))
                output.AddWarning(Warnings.LongRunningTestsWithoutParallelExecution.Id);
        }

        public override void AfterProcessingCompletedSuccessfully()
        {
            base.AfterProcessingCompletedSuccessfully();
            completeExecution(_logic.TestOutput, true);
            // Freed only after completeExecution, because that method still reads the logic's
            // snapshot version and compiled file versions.
            _logic.Free();
        }

        void completeExecution(TestTaskOutput testOutput, bool wasSuccessful)
        {
            addLongRunningTestsWarningIfNecessary(testOutput);

            // Compares full names of non-fixture tests from discovery with the names the run
            // reported: with discovered {A, B} and reported {B, C}, A is listed as missing from
            // the run, C as missing from discovery, and the text is appended to every test's
            // error.
            if (testOutput.InconsistentTests != null && testOutput.InconsistentTests.Length > 0)
            {
                var discoveredTestIdentifiers = TargetComponent.PrimaryAnalysisOutput.DiscoveredTests.Where(t => !t.TestName.IsFixtureTest).Select(t => t.TestName.FullTestName).ToList();
                var reportedTestIdentifiers = testOutput.InconsistentTests.ToList();

                var testsMissingFromRunputPut = "";

                var testsMissingFromRun = discoveredTestIdentifiers.Except(reportedTestIdentifiers).ToList();
                if (testsMissingFromRun.Any())
                {
                    testsMissingFromRunputPut = "\r\n\r\nThe following tests were present during discovery, but not when run:\r\n\r\n";
                    testsMissingFromRunputPut += testsMissingFromRun.JoinAsStrings("\r\n");
                }

                var testsMissingFromDiscovery = reportedTestIdentifiers.Except(discoveredTestIdentifiers).ToList();
                if (testsMissingFromDiscovery.Any())
                {
                    testsMissingFromRunputPut += "\r\n\r\nThe following tests were present during the test run, but not during analysis:\r\n\r\n";
                    testsMissingFromRunputPut += testsMissingFromDiscovery.JoinAsStrings("\r\n");
                }

                testOutput.AppendErrorToAllTests(testsMissingFromRunputPut);
            }

            // Output is applied to the component before the completion handler receives it.
            TargetComponent.ApplyTaskOutput(testOutput);

            // Execution maps are left out when the debugger was used, and the component list is
            // the set captured during preparation.
            ServiceLocator.Get<TaskCompletionHandler>()
                          .HandleTestExecutionCompleted(
                              TargetComponent, 
                              GetComponentsInTaskEnvironment().AllDependencies, 
                              _logic.SnapshotVersion, 
                              testOutput, 
                              TargetComponent.LocalBuildOutput.Workspace.ProjectBaseDirectory,
                              UsesDebugger ? null : testOutput.ComponentTestExecutionMaps,
                              _logic.GetCompiledFileVersionsFromTestEnvironment(), 
                              GridNodeId.Local, 
                              TaskId, 
                              wasSuccessful,
                              PerfTracker,
                              TestGroupsToExecute);
        }

        public override void AfterProcessingFailed()
        {
            base.AfterProcessingFailed();
            completeExecution(_logic.TestOutput, false);
            // Mirrors the success path, with wasSuccessful false so the handler knows the run
            // failed.
            _logic.Free();
        }

        public override FlattenedComponentDependencies GetComponentsInTaskEnvironment()
        {
            // Before preparation this falls back to freshly flattened dependencies of the target
            // component.
            return _componentsInTestEnvironment ?? TargetComponent.GetFlattenedDependencies();
        }
        
        public override TaskDependencyState DoGetDependencies()
        {
            var testComponentDependencies = TargetComponent.GetFlattenedDependencies();

            // The task waits on queued build or analysis tasks whose target component is among the
            // flattened dependencies of the component under test.
            return TaskDependencyState.CreateWithDependenciesAvailable(Queue.Tasks.Where(x => 
                (x is LocalBuildTask && testComponentDependencies.AllDependencies.Contains(x.TargetComponent)) ||
                (x is LocalAnalysisTask && testComponentDependencies.AllDependencies.Contains(x.TargetComponent))).ToArray());
        }

        public bool TryAddTests(TestPipelineGroup tests, bool force)
        {
            // The test set decides whether the group is accepted; force is passed through and the
            // result says whether it was added.
            return _pipelinedTestSet.TryAddTestGroup(tests, force);
        }

        public override string ToString()
        {
            // Shows group count, framework, state, node and task id for logging and debugging.
            return $"[{GetType().Name}: {TargetComponent}, {TestGroupsToExecute.Count} test(s), {TestFrameworkName}, {State}, {GridNodeToExecuteOn}, {_taskId}]";
        }

        public void RemoveTestGroup(TestPipelineGroup testGroup)
        {
            // Removing a group changes TestIdsToExecute, TestCount and every value derived from
            // the test set.
            _pipelinedTestSet.RemoveTestGroup(testGroup);
        }
    }
}
