/*
 * Builds the CoverageMarker for one source line from its TestCoverageResult, mixing each test's
 * pass, fail and out-of-date state with the configured marker colors and execution-time
 * aggregation. The constructor reads the UI data store, the client config colors and the current
 * engine mode's inline coverage filter, and test lookups through GetFilteredTest apply that
 * filter. CreateMarker prefers an entering-tests marker when no filterTargets are given and usable
 * entering tests exist. Otherwise it narrows tests and exceptions, fixes a color for exception or
 * no-coverage lines, and counts and times the covering tests. When no color is fixed, the marker
 * receives the three colors and the secondary color calculator so the color is derived from those
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using nCrunch.Common;
using nCrunch.Client.EngineModes;
using nCrunch.Core;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class MarkerFactory
    {
        private readonly bool includeExecutionTimes;
        private readonly LightweightColor noCoverageColor;
        private readonly LightweightColor failingCoverageColor;
        private readonly LightweightColor passingCoverageColor;
        private readonly PerformanceAggregationType performanceAggregationType;

        private readonly IUIDataStore uiDataStore;
        private readonly HashSet<TestName> filterTargets;
        private readonly SecondaryMarkerColorCalculator secondaryColorCalculator;
        private readonly SelectorNode inlineCoverageFilter;
        private readonly bool isCoverageFiltered;

        public MarkerFactory(bool includeExecutionTimes, HashSet<TestName> filterTargets)
        {
            this.filterTargets = filterTargets;
            this.includeExecutionTimes = includeExecutionTimes;
            uiDataStore = ServiceLocator.Get<IUIDataStore>();
            secondaryColorCalculator = new SecondaryMarkerColorCalculator();
            inlineCoverageFilter = ServiceLocator.Get<IEngineModeController>().CurrentMode.InlineCoverageFilter;
            // The filter counts as active unless it is the True node; when inactive,
            // GetFilteredTest never calls Evaluate.
            isCoverageFiltered = inlineCoverageFilter is True == false;

            var config = ServiceLocator.Get<IClientConfig>();
            noCoverageColor = new LightweightColor(config.MarkerColorNoCoverage);
            failingCoverageColor = new LightweightColor(config.MarkerColorFailingCoverage);
            passingCoverageColor = new LightweightColor(config.MarkerColorPassingCoverage);
            performanceAggregationType = config.MarkerPerformanceAggregationType;
        }

        /// <summary>
        /// Returns null both for a name the data store does not know and for a test the inline
        /// filter rejects, and callers treat either as "skip this test".
        /// </summary>
        private UITest GetFilteredTest(TestName testName)
        {
            var test = uiDataStore.GetTest(testName);
            if (test == null)
                return null;
            if (isCoverageFiltered && inlineCoverageFilter.Evaluate(test) == false)
                return null;
            return test;
        }

        public CoverageMarker CreateMarker(TestCoverageResult coverage, int lineIndex)
        {
            if (coverage == null)
                return null;

            var exceptionsCovered = coverage.ExceptionsCovered;
            var testsCovered = coverage.TestsCovered;
            // A null filterTargets means no target restriction, and only in that case can entering
            // tests take over the whole marker.
            if (filterTargets == null)
            {
                if (coverage.EnteringTests.Count > 0)
                {
                    // Fixture tests and names unknown to the store are dropped; this lookup uses
                    // GetTest, so the inline coverage filter is not applied to entering tests.
                    var enteringTests = coverage.EnteringTests.Where(IsNotFixtureTest).Select(GetTest).Where(IsNotNull).ToArray();
                    if (enteringTests.Length > 0)
                        return CreateEnteringTestsMarker(enteringTests, lineIndex);
                }

                // Keeps only exceptions whose test passes the inline filter and has run.
                if (exceptionsCovered.Count > 0)
                    exceptionsCovered = new DistinctLinkedList<ExceptionStackEntry>(exceptionsCovered.Where(HasExceptionTestRun));
            }
            else
            {
                // With targets, covering tests outside the target set are dropped, and exceptions
                // must belong to a target that has also run.
                testsCovered = new DistinctLinkedList<CoveringTestId>(coverage.TestsCovered.Where(IsFilterTarget));
                exceptionsCovered = new DistinctLinkedList<ExceptionStackEntry>(exceptionsCovered.Where(IsRunFilterTargetException));
            }

            LightweightColor color = null;
            // Exceptions outrank tests: any remaining exception fixes the color, a line with
            // neither gets noCoverageColor, and a line with tests but no exceptions leaves color
            // null.
            if (exceptionsCovered.Count > 0)
                color = GetExceptionColor(exceptionsCovered);
            else if (testsCovered.Count == 0)
                color = noCoverageColor;

            var marker = new CoverageMarker();
            uint totalExecutionTimeInMilliseconds = 0;

            var coveredTestCount = 0;
            var coveringTests = new List<UITest>();

            foreach (var coveringTest in testsCovered)
            {
                // Tests rejected here or lacking output are left out of the counts, the timing
                // totals and CoveringTests.
                var test = GetFilteredTest(coveringTest.TestName);
                if (test == null)
                    continue;

                var output = test.ExecutionOutput;
                if (output == null)
                    continue;

                coveringTests.Add(test);

                // A test also counts as out of date while any task is executing it; the four
                // counters are exclusive, so each kept test adds to exactly one.
                var isTestOutOfDate = test.IsOutOfDate.Value || (test.NumberOfTasksExecutingThisTest > 0);
                if (isTestOutOfDate && output.IsPass)
                    marker.NumberOfOutOfDatePassingTests++;
                else if (output.IsPass)
                    marker.NumberOfCurrentPassingTests++;
                else if (isTestOutOfDate)
                    marker.NumberOfOutOfDateFailingTests++;
                else
                    marker.NumberOfCurrentFailingTests++;

                var executionTimeForTest = coveringTest.ExecutionTime;
                // The time comes from the coverage entry, not from the UITest.
                totalExecutionTimeInMilliseconds += executionTimeForTest;
                if (executionTimeForTest > marker.MaxExecutionTimeInMilliseconds)
                    marker.MaxExecutionTimeInMilliseconds = executionTimeForTest;
                coveredTestCount++;
            }

            marker.TotalExecutionTimeInMilliseconds = totalExecutionTimeInMilliseconds;
            if (coveredTestCount == 0)
                marker.AverageExecutionTimeInMilliseconds = 0;
            else
                marker.AverageExecutionTimeInMilliseconds = (uint) ((ulong) totalExecutionTimeInMilliseconds/(ulong) coveredTestCount);

            uint relevantExecutionTime;
            // Any setting other than Average or Sum falls back to the maximum time.
            switch (performanceAggregationType)
            {
                case PerformanceAggregationType.Average:
                    relevantExecutionTime = marker.AverageExecutionTimeInMilliseconds;
                    break;

                case PerformanceAggregationType.Sum:
                    relevantExecutionTime = marker.TotalExecutionTimeInMilliseconds;
                    break;

                default:
                    relevantExecutionTime = marker.MaxExecutionTimeInMilliseconds;
                    break;
            }

            // Only lines that are covered by tests and have no exceptions reach this branch, where
            // the marker gets the inputs to derive its colors itself.
            if (color == null)
            {
                marker.RelevantExecutionTimeInMilliseconds = relevantExecutionTime;
                marker.SecondaryColorCalculator = secondaryColorCalculator;
                marker.MarkerColorFailingCoverage = failingCoverageColor;
                marker.MarkerColorNoCoverage = noCoverageColor;
                marker.MarkerColorPassingCoverage = passingCoverageColor;
            }
            else
            {
                marker.Color = color;
                LightweightColor secondaryColor = secondaryColorCalculator.CalculateSecondaryMarkerColor(color, relevantExecutionTime);
                // The secondary color keeps the primary color's alpha and takes only red, green
                // and blue from the calculator.
                marker.SecondaryColor = new LightweightColor(color.Alpha, secondaryColor.Red, secondaryColor.Green, secondaryColor.Blue);
            }

            marker.EnteringTests = new UITest[0];
            marker.CoveringTests = coveringTests;

            if (exceptionsCovered.Count == 0)
            {
                marker.CoveringExceptions = new InlineException[0];
            }
            else
            {
                marker.CoveringExceptions = exceptionsCovered.Select(CreateInlineException).ToList();
            }

            // lineIndex is zero-based, while LineNumber is one-based.
            marker.LineNumber = lineIndex + 1;
            marker.IncludeExecutionTimes = includeExecutionTimes;
            return marker;
        }

        /// <summary>
        /// False when the test is unknown, is rejected by the inline filter, or has not run.
        /// </summary>
        private bool HasTestRun(TestName testName)
        {
            var test = GetFilteredTest(testName);
            return test != null && test.HasRun;
        }

        /// <summary>
        /// Entering-test markers use one color for both primary and secondary and carry no timing
        /// or covering data.
        /// </summary>
        private CoverageMarker CreateEnteringTestsMarker(IList<UITest> tests, int lineIndex)
        {
            var color = GetEnteringTestsColor(tests);

            return new CoverageMarker
                {
                    Color = color,
                    SecondaryColor = color,
                    EnteringTests = tests,
                    CoveringTests = new UITest[0],
                    CoveringExceptions = new InlineException[0],
                    LineNumber = lineIndex + 1,
                    ToolTip = BuildEnteringTestsToolTip(tests)
                };
        }

        /// <summary>
        /// The caller passes a non-empty list, so the count form reads at least "2 tests run this
        /// line."
        /// </summary>
        private string BuildEnteringTestsToolTip(IList<UITest> tests)
        {
            if (tests.Count == 1)
            {
                if (tests[0].IsIgnored)
                    return "This line executes the ignored test " + tests.First().LongDisplayName + ".";

                return "This line executes the test " + tests.First().LongDisplayName + ".";
            }
            return tests.Count + " tests run this line.";
        }

        /// <summary>
        /// The color is chosen by precedence: a current failure gives full failing, an older
        /// failure gives faded failing, a current test gives full passing, and anything else gives
        /// faded passing.
        /// </summary>
        private LightweightColor GetExceptionColor(IEnumerable<ExceptionStackEntry> exceptions)
        {
            var tests = exceptions.Select(GetExceptionTest).ToArray();

            if (tests.Any(IsCurrentFailure))
                return failingCoverageColor;

            if (tests.Any(IsFailure))
                return failingCoverageColor.Fade();

            if (tests.Any(IsCurrent))
                return passingCoverageColor;

            return passingCoverageColor.Fade();
        }

        /// <summary>
        /// Failures win first: full failing only if some failed test is also current. Passing is
        /// faded if any test is out of date or executing, and noCoverageColor is returned only for
        /// an empty list.
        /// </summary>
        private LightweightColor GetEnteringTestsColor(IList<UITest> tests)
        {
            if (tests.Any(HasRunAndFailed))
            {
                if (AnyRunAndCurrentlyFailing(tests))
                    return failingCoverageColor;
                return failingCoverageColor.Fade();
            }

            if (tests.Any())
            {
                if (tests.Any(IsOutOfDateOrExecuting))
                    return passingCoverageColor.Fade();
                return passingCoverageColor;
            }

            return noCoverageColor;
        }

        private InlineException CreateInlineException(ExceptionStackEntry exception)
        {
            // Pairs the exception with its test looked up through the inline filter.
            return new InlineException(GetFilteredTest(exception.TestName), exception);
        }

        private bool AnyRunAndCurrentlyFailing(IEnumerable<UITest> tests)
        {
            return tests.Any(HasRunAndCurrentlyFailing);
        }

        private static bool IsNotFixtureTest(TestName testName)
        {
            return testName.IsFixtureTest == false;
        }

        private UITest GetTest(TestName testName)
        {
            return uiDataStore.GetTest(testName);
        }

        private static bool IsNotNull(UITest test)
        {
            return test != null;
        }

        private bool HasExceptionTestRun(ExceptionStackEntry exception)
        {
            return HasTestRun(exception.TestName);
        }

        private bool IsFilterTarget(CoveringTestId coveringTest)
        {
            return filterTargets.Contains(coveringTest.TestName);
        }

        private bool IsRunFilterTargetException(ExceptionStackEntry exception)
        {
            if (filterTargets.Contains(exception.TestName))
                return HasTestRun(exception.TestName);

            return false;
        }

        private UITest GetExceptionTest(ExceptionStackEntry exception)
        {
            return GetFilteredTest(exception.TestName);
        }

        /// <summary>
        /// Unlike HasRunAndCurrentlyFailing, this does not check HasRun.
        /// </summary>
        private static bool IsCurrentFailure(UITest test)
        {
            if (test.ExecutionOutput.IsFail)
                return test.IsOutOfDate.Value == false;

            return false;
        }

        private static bool IsFailure(UITest test)
        {
            return test.ExecutionOutput.IsFail;
        }

        private static bool IsCurrent(UITest test)
        {
            return test.IsOutOfDate.Value == false;
        }

        private static bool HasRunAndFailed(UITest test)
        {
            if (test.HasRun)
                return test.ExecutionOutput.IsFail;

            return false;
        }

        /// <summary>
        /// This uses IsExecuting, whereas CreateMarker checks NumberOfTasksExecutingThisTest for
        /// the same purpose.
        /// </summary>
        private static bool IsOutOfDateOrExecuting(UITest test)
        {
            return test.IsOutOfDate.Value || test.IsExecuting;
        }

        private static bool HasRunAndCurrentlyFailing(UITest test)
        {
            return test.HasRun && test.ExecutionOutput.IsFail && test.IsOutOfDate.Value == false;
        }
    }
}
