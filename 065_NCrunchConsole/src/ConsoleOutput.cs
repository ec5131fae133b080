/*
 * Turns the state of a finished console run into an exit result, a solution coverage figure and a
 * text summary. It draws on the snapshot's components, the processing tasks and the data store's
 * tests. Initialise must be called first, since it fills the fields every other method reads.
 * DetermineConsoleReturnResult tests load errors, failed tasks, failed tests and then not-run
 * tests, and returns the first that holds. Subclasses change only the not-run rule, by overriding
 * DetermineTestNotRunResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Client;
using nCrunch.Client.Model;
using nCrunch.Client.Processing;
using nCrunch.Client.Reports.HtmlReport;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Client.Model.TestSelectorExpressions;

namespace NCrunch.Console
{
    public class ConsoleOutput : IConsoleOutput
    {
        protected IEnumerable<SnapshotComponent> _snapshotComponents;
        protected IEnumerable<LocalProcessingTask> _tasks;
        protected IEnumerable<ModelTest> _allTests;
        private ISnapshot _snapshot;
        private IModelDataStore _dataStore;

        /// <summary>
        /// Reads AllTests from the data store once, at this call, and returns this so the call can
        /// be chained with the determine and write methods.
        /// </summary>
        public IConsoleOutput Initialise(ISnapshot snapshot, IEnumerable<LocalProcessingTask> tasks, IModelDataStore dataStore)
        {
            _dataStore = dataStore;
            _snapshot = snapshot;
            _snapshotComponents = snapshot.SnapshotComponents;
            _tasks = tasks;
            _allTests = dataStore.AllTests;

            return this;
        }

        /// <summary>
        /// The order sets precedence: a run with both load errors and failing tests returns
        /// BuildFailure, and failing tests outrank tests that did not run.
        /// </summary>
        public ConsoleReturnResult DetermineConsoleReturnResult()
        {
            if (hasLoadErrors())
                return ConsoleReturnResult.BuildFailure;
            if (hasTasksWithProcessingFailedStatus())
                return ConsoleReturnResult.BuildFailure;
            if (hasFailedTests())
                return ConsoleReturnResult.TestFailure;
            if (DetermineTestNotRunResult())
                return ConsoleReturnResult.TestsNotRun;

            return ConsoleReturnResult.OK;
        }

        public ConsoleReturnSolutionCoverage DetermineSolutionCoverage()
        {
            // Builds a coverage tree over the whole snapshot and data store, and reads the
            // solution's compiled and covered line counts from it.
            var coverageReport = new CoverageReportTree(_snapshot, _dataStore, true);
            return new ConsoleReturnSolutionCoverage()
            {
                CompiledLines = coverageReport.GetSolutionCompiledLines(),
                CoveredLines = coverageReport.GetSolutionCoveredLines()
            };
        }

        protected virtual bool DetermineTestNotRunResult()
        {
            // A test counts as not run when it never ran or its result is out of date, leaving out
            // ignored tests, fixture-level tests and explicit tests.
            return _allTests.Any((t) => ((!t.HasRun || t.IsOutOfDate.Value) && !t.IsIgnored && !t.TestName.IsFixtureTest && !t.DiscoveryData.IsExplicit));
        }

        private bool hasFailedTests()
        {
            // Only current results count here, so an out-of-date failure is left to the not-run
            // check instead.
            return _allTests.Any((t) => (t.HasRun && !t.IsOutOfDate.Value && t.ExecutionOutput.IsFail && !t.IsIgnored && !t.DiscoveryData.IsExplicit));
        }

        private bool hasTasksWithProcessingFailedStatus()
        {
            return _tasks.Any((t) => t.State == TaskState.ProcessingFailed);
        }

        private bool hasLoadErrors()
        {
            return _snapshotComponents.Any((c) => c.LoadErrors.Count > 0);
        }

        public string WriteDecisionInput()
        {
            StringBuilder output = new StringBuilder();

            // The runtime type name shows which subclass's rules made the decision.
            output.AppendLine("Execution result based on (" + GetType().Name + "):");
            output.AppendLine("");
            output.AppendLine(string.Format("Load errors: {0}", hasLoadErrors()));
            output.AppendLine(string.Format("Failed tasks: {0}", hasTasksWithProcessingFailedStatus()));
            output.AppendLine(string.Format("Failed tests: {0}", hasFailedTests()));
            // Evaluates the base not-run condition directly rather than calling
            // DetermineTestNotRunResult.
            output.AppendLine(string.Format("Not run tests: {0}", _allTests.Any((t) => ((!t.HasRun || t.IsOutOfDate.Value) && !t.IsIgnored && !t.TestName.IsFixtureTest && !t.DiscoveryData.IsExplicit))));
            // Puts each impacted test's long display name on its own line, preceded by a tab.
            output.AppendLine("Impacted tests: \r\n\t" + _allTests.Where((t) => (t.IsImpactedByActual)).Select((t) => (t.LongDisplayName)).JoinAsStrings("\r\n\t"));

            return output.ToString();
        }
    }

}
