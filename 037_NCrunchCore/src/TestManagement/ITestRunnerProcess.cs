/*
 * Drives a test runner process. It loads the process for a project with its flattened
 * dependencies, frameworks, client and storage snapshot, then analyses assemblies, runs tests and
 * logs results. Afterwards the process is returned to the pool or killed.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.TestExecution;

namespace nCrunch.Core.TestManagement
{
    public interface ITestRunnerProcess
    {
        /// <summary>
        /// Returns a nullable process id; newProcessTag is a nullable Guid.
        /// </summary>
        int? LoadTestRunnerProcessForProjectReturningProcessId(SnapshotComponent snapshotComponent, FlattenedComponentDependencies componentsInProcess, TestFrameworkDescription[] testingFrameworks, Guid? newProcessTag, FilePath solutionFilePath, GridClientId client, CustomVariable[] customEnvironmentVariables, IRdiSplitSnapshot rdiSnapshot);
        void ReturnTestRunnerProcessToPool();
        /// <summary>
        /// threadCount is unsigned, and out-of-band objects go to the supplied
        /// Action&lt;object&gt;, separate from the returned TestTaskOutput.
        /// </summary>
        TestTaskOutput RunTests(ComponentTestExecutionMap[] masterExecutionMaps, System.Collections.Generic.List<PendingTest> testsToRun, bool useDebugger, bool considerInconclusiveTestsAsPassing, bool isHighPriority, Action<object> outOfBandMessageHandler, uint threadCount);
        AnalysisOutput AnalyseAssembly(TestFrameworkDescription[] applicableFrameworks, Common.ComponentUniqueName testComponentUniqueName);
        void LogResultsFromOutput(TestTaskOutput testOutput);
        void Kill();
    }
}
