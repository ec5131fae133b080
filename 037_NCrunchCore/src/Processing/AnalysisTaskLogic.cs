/*
 * Runs dynamic analysis of a built component's assembly inside a test runner process.
 * PrepareForProcessing creates a RuntimeTaskFacilitator that clones the component and its
 * flattened dependencies and marks their workspaces in use. DoProcessTaskAndReturnSuccessFlag
 * loads a runner process for the clone, publishes its process id, and has the runner analyse the
 * assembly through the facilitator. CompleteProcessing releases the workspaces and stores the
 * result on the source component, stamped with the snapshot version taken in the constructor. Free
 * runs last, because CompleteProcessing still needs the facilitator.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.Core.TestManagement;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TestExecution;

namespace nCrunch.Core.Processing
{
    public class AnalysisTaskLogic : TaskLogic
    {
        private SnapshotComponent _sourceComponent;
        private ISnapshot _snapshot;
        private RuntimeTaskFacilitator _facilitator;
        private AnalysisOutput _analysisOutput;
        /// <summary>
        /// Taken when the task is built, not when it is prepared, so the stored output records the
        /// snapshot the task was created for.
        /// </summary>
        private readonly int _snapshotVersion;
        private GridClientId _client;
        private CustomVariable[] _customEnvironmentVariables;
        private IRdiSplitSnapshot _rdiSnapshot;

        public AnalysisTaskLogic(Guid taskId, SnapshotComponent sourceComponent, ISnapshot snapshot, ResourceUsageStamp resourceUsage, GridClientId client, CustomVariable[] customEnvironmentVariables, IRdiSplitSnapshot rdiSnapshot) : base(taskId, resourceUsage, 1)
        {
            _customEnvironmentVariables = customEnvironmentVariables;
            _client = client;
            _snapshot = snapshot;
            _sourceComponent = sourceComponent;
            _snapshotVersion = snapshot.Version;
            _rdiSnapshot = rdiSnapshot;
        }

        public override void PrepareForProcessing()
        {
            // Must run before DoProcessTaskAndReturnSuccessFlag, which works only on the
            // facilitator's clone and its environment.
            _facilitator = new RuntimeTaskFacilitator(_sourceComponent, GetComponentsInAnalysisEnvironment(), _snapshot);
            _facilitator.PrepareForProcessing();
        }

        public override PerfTracker GetPerfData()
        {
            return _analysisOutput?.PerfTracker;
        }

        public override bool DoProcessTaskAndReturnSuccessFlag()
        {
            // Checks the clone, so a build output that existed when PrepareForProcessing took the
            // clone is enough.
            if (_facilitator.Component.LocalBuildOutput == null)
                throw new TestExecutionException($"Cannot analyse an uncompiled component: {_facilitator.Component}");
            
            var frameworksForAnalysis = _facilitator.Component.TestFrameworkSelection.FrameworksRequiringDynamicAnalysis;

            var testRunnerProcess = ServiceLocator.Get<ITestRunnerProcess>();

            int? processId;
            try
            {
                processId = testRunnerProcess.LoadTestRunnerProcessForProjectReturningProcessId(_facilitator.Component, _facilitator.ComponentsInEnvironment, frameworksForAnalysis, null, _snapshot.SolutionFilePath, _client, _customEnvironmentVariables, _rdiSnapshot);
            }
            catch (Exception ex)
            {
                // A load failure still produces an output with a failure message, so
                // CompleteProcessing stores it on the component even though the task reports
                // failure.
                _analysisOutput = new AnalysisOutput
                {
                    FailureMessage = "NCrunch encountered an unexpected error occurred while building an environment to analyse an assembly: " + ex
                };

                Logger.LogLine(ex.ToString());

                return false;
            }

            // The event is published only when the runner reports a process id.
            if (processId.HasValue)
                EventRouter.Publish(new TaskProcessIdAssignedEvent(_taskId, processId.Value, ClientDescription));

            // If the IPC connection closed, the facilitator returns false and the && never reads
            // _analysisOutput, which may still be null at that point.
            return _facilitator.FacilitateRuntimeActionReturningSuccessFlag(testRunnerProcess, () =>
                {
                    analyseAssemblyUsingTaskRunnerProcess(testRunnerProcess);
                    return;
                }) && _analysisOutput.FailureMessage == null;
        }

        private void analyseAssemblyUsingTaskRunnerProcess(ITestRunnerProcess testRunnerProcess)
        {
            var frameworksToUseForAnalysis = _facilitator.Component.TestFrameworkSelection.FrameworksRequiringDynamicAnalysis;
            _analysisOutput = testRunnerProcess.AnalyseAssembly(frameworksToUseForAnalysis, _facilitator.Component.UniqueName);
        }

        public override void CompleteProcessing(bool processingSuccessful)
        {
            base.CompleteProcessing(processingSuccessful);

            _facilitator.CompleteProcessing();

            // The output is null when the runner process closed before the analysis returned; the
            // component's previous output is then left as it was.
            if (_analysisOutput != null)
            {
                _analysisOutput.SnapshotVersion = _snapshotVersion;
                _facilitator.SourceComponent.LocalAnalysisOutput = _analysisOutput;
            }
        }

        public override void Free()
        {
            // Dropping these references lets the task's objects be collected; nothing here may be
            // called after Free.
            _facilitator = null;
            _analysisOutput = null;
            _sourceComponent = null;
            _snapshot = null;
        }

        public FlattenedComponentDependencies GetComponentsInAnalysisEnvironment()
        {
            // Read from the source component rather than the clone, so it may be called before
            // PrepareForProcessing.
            return _sourceComponent.GetFlattenedDependencies();
        }

        public System.Collections.Generic.IList<ComponentUniqueName> GetComponentIdsInAnalysisEnvironment()
        {
            return _sourceComponent.GetFlattenedDependencies().AllDependencies.Select(c => c.UniqueName).ToList();
        }

        public SnapshotComponent TargetComponent
        {
            get { return _sourceComponent; }
        }

        public override string ToString()
        {
            return "Analysing " + _sourceComponent.DteName;
        }
    }
}
