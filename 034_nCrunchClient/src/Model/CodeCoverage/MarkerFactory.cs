/*
 * Builds the CoverageMarker for one source line from that line's TestCoverageLine. The marker
 * holds how many covering tests pass or fail, whether they are current or out of date, their
 * execution times and any exceptions thrown there. The constructor reads the marker colors, the
 * time aggregation type and the current engine mode's inline coverage filter once, and every
 * marker from that instance uses them. When filter targets are given, the counted covering tests
 * and exceptions are limited to those test names. Without them, a line with no exceptions can
 * instead get a marker built only from the tests entering it. The marker color is either forced
 * here or left for the marker to derive from its counts and the configured palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core;
using nCrunch.TestExecution;


namespace nCrunch.Client.Model.CodeCoverage
{
    public class MarkerFactory
    {
        private readonly bool _includeExecutionTimes;
        private readonly LightweightColor _colorNoCoverage;
        private readonly LightweightColor _colorFailingCoverage;
        private readonly LightweightColor _colorPassingCoverage;
        private readonly PerformanceAggregationType _performanceAggregationType;
        private readonly IModelDataStore _modelDataStore;
        /// <summary>
        /// Null means no target filtering. When set, only covering tests and exception entries
        /// whose test name is in the set are used.
        /// </summary>
        private readonly HashSet<TestName> _filterTargets;
        private readonly SecondaryMarkerColorCalculator _secondaryMarkerColorCalculator;
        private readonly SelectorNode _inlineCoverageFilter;
        private readonly bool _hasInlineCoverageFilter;

        public MarkerFactory(bool includeExecutionTimes, HashSet<TestName> filterTargets)
        {
            _filterTargets = filterTargets;
            _includeExecutionTimes = includeExecutionTimes;
            _modelDataStore = ServiceLocator.Get<IModelDataStore>();
            _secondaryMarkerColorCalculator = new SecondaryMarkerColorCalculator();
            _inlineCoverageFilter = ServiceLocator.Get<IEngineModeTracker>().CurrentMode.InlineCoverageFilter;
            // A filter that is the True node admits every test, so Evaluate is skipped for it
            // entirely.
            _hasInlineCoverageFilter = !(_inlineCoverageFilter is True);

            var clientConfig = ServiceLocator.Get<IClientConfig>();
            _colorNoCoverage = new LightweightColor(clientConfig.MarkerColorNoCoverage);
            _colorFailingCoverage = new LightweightColor(clientConfig.MarkerColorFailingCoverage);
            _colorPassingCoverage = new LightweightColor(clientConfig.MarkerColorPassingCoverage);
            _performanceAggregationType = clientConfig.MarkerPerformanceAggregationType;
        }

        /// <summary>
        /// Returns null for a test that the mode's inline coverage filter rejects, and callers
        /// treat null as "not shown".
        /// </summary>
        private ModelTest GetTestIfItShouldBeVisibleInInlineMarkers(ModelTest test)
        {
            if (_hasInlineCoverageFilter && !_inlineCoverageFilter.Evaluate(test))
                return null;
            return test;
        }

        /// <summary>
        /// Looks the name up in the data store first, so unknown names also yield null before the
        /// filter is consulted.
        /// </summary>
        private ModelTest GetTestIfItShouldBeVisibleInInlineMarkers(TestName name)
        {
            var test = _modelDataStore.GetTest(name);
            if (test == null)
                return null;
            if (!_hasInlineCoverageFilter || _inlineCoverageFilter.Evaluate(test))
                return test;
            return null;
        }

        /// <summary>
        /// Returns null when the line has no coverage. lineIndex is zero-based and becomes the
        /// one-based LineNumber.
        /// </summary>
        public CoverageMarker CreateMarker(TestCoverageLine coverage, int lineIndex)
        {
            if (coverage == null)
                return null;

            IEnumerable<ModelExceptionStackEntry> exceptions = coverage.ExceptionsCovered;
            IEnumerable<CoveringTest> coveringTests = coverage.CoveringTests;

            if (_filterTargets == null)
            {
                if (exceptions.Any())
                {
                    // Exception entries from tests that are unknown, hidden by the inline filter,
                    // or not yet run are dropped.
                    exceptions = new DistinctLinkedList<ModelExceptionStackEntry>(exceptions.Where(TestHasRun));
                }
                else if (coverage.EnteringTests.Any())
                {
                    // Fixture tests and names missing from the data store are excluded. If any
                    // tests remain, the marker is built from them alone and covering tests are
                    // ignored.
                    var enteringTests = coverage.EnteringTests.Where(e => !e.TestName.IsFixtureTest && _modelDataStore.GetTest(e.TestName) != null).ToArray();
                    if (enteringTests.Length > 0)
                        return CreateMarkerForEnteringTests(enteringTests, lineIndex);
                }
            }
            else
            {
                // Here covering tests are only checked for membership; the inline filter and
                // execution output are checked in the loop below.
                coveringTests = new DistinctLinkedList<CoveringTest>(coverage.CoveringTests.Where(IsFilteredCoveringTest));
                exceptions = new DistinctLinkedList<ModelExceptionStackEntry>(exceptions.Where(IsFilteredExceptionEntry));
            }

            LightweightColor? forcedColor = null;

            // The no-coverage color is forced only when the unfiltered list is empty. If covering
            // tests exist but all are hidden or unexecuted, the color is still left to the marker.
            if (exceptions.Any())
                forcedColor = CalculateColorForExceptions(exceptions);
            else if (!coveringTests.Any())
                forcedColor = _colorNoCoverage;

            var marker = new CoverageMarker();
            var f = marker.Fields;

            var coveringTestsEnumerator = coveringTests.GetEnumerator();
            var numberOfValidCoveringTests = 0;
            var testIdSet = new List<ulong>(coveringTests.Count());

            while (coveringTestsEnumerator.MoveNext())
            {
                var coveringTest = coveringTestsEnumerator.Current;

                // Tests hidden by the inline filter, and tests without execution output, are
                // skipped and excluded from the average below.
                var test = GetTestIfItShouldBeVisibleInInlineMarkers(coveringTest.Test);
                if (test == null)
                    continue;

                // A test with NumericId 7 and ExecutionTime 250 is packed below as (250 << 32) |
                // 7.
                var output = test.ExecutionOutput;
                if (output == null)
                    continue;

                //First 32 bits are the local (numeric) test ID, last 32 bits are the execution time in ms
                testIdSet.Add(test.NumericId | (ulong)coveringTest.ExecutionTime << 32);

                // A test currently being executed by a task counts as out of date even when its
                // own flag is false.
                var isOutOfDate = test.IsOutOfDate.Value || test.NumberOfTasksExecutingThisTest > 0;

                // Each counted test lands in exactly one of four buckets; the out-of-date state is
                // checked first within passing and within failing.
                if (isOutOfDate && output.IsPass)
                    f.NumberOfOutOfDatePassingTests++;
                else if (output.IsPass)
                    f.NumberOfCurrentPassingTests++;
                else if (isOutOfDate)
                    f.NumberOfOutOfDateFailingTests++;
                else
                    f.NumberOfCurrentFailingTests++;

                f.TotalExecutionTimeInMilliseconds += coveringTest.ExecutionTime;

                if (coveringTest.ExecutionTime > f.MaxExecutionTimeInMilliseconds)
                    f.MaxExecutionTimeInMilliseconds = coveringTest.ExecutionTime;

                numberOfValidCoveringTests++;
            }

            // This avoids dividing by zero. For example, times of 100 and 300 over two valid tests
            // give a total of 400, an average of 200 and a max of 300.
            if (numberOfValidCoveringTests == 0)
                f.AverageExecutionTimeInMilliseconds = 0;
            else
                f.AverageExecutionTimeInMilliseconds = (uint)((ulong)f.TotalExecutionTimeInMilliseconds / (ulong)numberOfValidCoveringTests);

            uint relevantExecutionTimeInMilliseconds;
            // Any aggregation type other than Average or Sum falls back to the maximum time.
            switch (_performanceAggregationType)
            {
                case PerformanceAggregationType.Average:
                    relevantExecutionTimeInMilliseconds = f.AverageExecutionTimeInMilliseconds;
                    break;

                case PerformanceAggregationType.Sum:
                    relevantExecutionTimeInMilliseconds = f.TotalExecutionTimeInMilliseconds;
                    break;

                default:
                    relevantExecutionTimeInMilliseconds = f.MaxExecutionTimeInMilliseconds;
                    break;
            }

            // Without a forced color, the marker receives the palette, the calculator and the
            // relevant time so it can derive its own colors. With a forced color, the secondary
            // color is computed now instead.
            if (!forcedColor.HasValue)
            {
                f.RelevantExecutionTimeInMilliseconds = relevantExecutionTimeInMilliseconds;
                marker.SecondaryColorCalculator = _secondaryMarkerColorCalculator;
                marker.MarkerColorFailingCoverage = _colorFailingCoverage;
                marker.MarkerColorNoCoverage = _colorNoCoverage;
                marker.MarkerColorPassingCoverage = _colorPassingCoverage;
            }
            else
            {
                marker.Color = forcedColor.Value;
                var secondaryColor = _secondaryMarkerColorCalculator.CalculateSecondaryMarkerColor(forcedColor.Value, relevantExecutionTimeInMilliseconds);
                // Keeps the forced color's alpha and takes only the RGB channels from the
                // calculated secondary color.
                marker.SecondaryColor = new LightweightColor(forcedColor.Value.Alpha, secondaryColor.Red, secondaryColor.Green, secondaryColor.Blue);
            }

            // Ordinary markers carry no entering tests; only CreateMarkerForEnteringTests fills
            // them.
            marker.EnteringTests = new SimplifiedTest[0];

            marker.CoveringTestNumericIdsWithExecutionTimes = testIdSet;

            if (!exceptions.Any())
                marker.CoveringExceptions = new InlineException[0];
            else
                marker.CoveringExceptions = exceptions.Select(CreateInlineException).ToArray();

            marker.LineNumber = lineIndex + 1;
            marker.IncludeExecutionTimes = _includeExecutionTimes;

            return marker;
        }

        /// <summary>
        /// False for tests that are unknown or hidden by the inline filter, as well as for tests
        /// that have not run.
        /// </summary>
        private bool TestHasRun(TestName n)
        {
            var test = GetTestIfItShouldBeVisibleInInlineMarkers(n);
            return test != null && test.HasRun;
        }

        /// <summary>
        /// Primary and secondary colors are identical, and there are no execution times or
        /// exceptions. IncludeExecutionTimes is left unset on this path.
        /// </summary>
        private CoverageMarker CreateMarkerForEnteringTests(ModelTest[] enteringTests, int lineIndex)
        {
            var color = CalculateColorForTests(enteringTests);
            var marker = new CoverageMarker { Color = color, SecondaryColor = color };
            marker.EnteringTests = enteringTests.Select(e => e.TestName.ToSimplifiedTest()).ToArray();
            marker.CoveringTestNumericIdsWithExecutionTimes = new List<ulong>();
            marker.CoveringExceptions = new InlineException[0];
            marker.LineNumber = lineIndex + 1;
            return marker;
        }

        /// <summary>
        /// Callers pass only entries whose test has run, so each looked-up test is non-null. The
        /// third and fourth branches are reached only when every test's IsOutOfDate is null, since
        /// a null never compares equal to true or false.
        /// </summary>
        private LightweightColor CalculateColorForExceptions(IEnumerable<ModelExceptionStackEntry> e)
        {
            var tests = e.Select(GetModelTest).ToArray();
            if (tests.Any(t => t.IsOutOfDate == false))
                return _colorFailingCoverage;
            else if (tests.Any(t => t.IsOutOfDate == true))
                return _colorFailingCoverage.Fade();
            else if (tests.Any(t => t.IsPassing))
                return _colorPassingCoverage;
            else
                return _colorPassingCoverage.Fade();
        }

        /// <summary>
        /// Current tests decide first: one current failing test gives the failing color, otherwise
        /// the passing color. For example, one current passing test plus one out-of-date failing
        /// test yields the passing color. Out-of-date tests get faded colors, and if no test has a
        /// known out-of-date state the no-coverage color is used.
        /// </summary>
        private LightweightColor CalculateColorForTests(IList<ModelTest> tests)
        {
            if (tests.Any(t => t.IsOutOfDate == false))
            {
                if (tests.Any(t => t.IsOutOfDate == false && !t.IsPassing))
                    return _colorFailingCoverage;
                return _colorPassingCoverage;
            }

            if (tests.Any(t => t.IsOutOfDate == true))
            {
                if (tests.Any(t => t.IsOutOfDate == true && !t.IsPassing))
                    return _colorFailingCoverage.Fade();
                return _colorPassingCoverage.Fade();
            }

            return _colorNoCoverage;
        }

        private InlineException CreateInlineException(ModelExceptionStackEntry e)
        {
            return new InlineException(e.StackEntry.TestName, e.StackEntry);
        }

        private bool IsAnyPassing(IEnumerable<ModelTest> tests)
        {
            return tests.Any(t => t.IsPassing);
        }

        private bool TestHasRun(ModelExceptionStackEntry e)
        {
            return TestHasRun(e.StackEntry.TestName);
        }

        private ModelTest GetModelTest(ModelExceptionStackEntry e)
        {
            return GetTestIfItShouldBeVisibleInInlineMarkers(e.StackEntry.TestName);
        }

        private bool IsFilteredCoveringTest(CoveringTest test)
        {
            return _filterTargets.Contains(test.Test.TestName);
        }

        /// <summary>
        /// Unlike covering tests, exception entries must also belong to a test that has run and is
        /// visible under the inline filter.
        /// </summary>
        private bool IsFilteredExceptionEntry(ModelExceptionStackEntry e)
        {
            return _filterTargets.Contains(e.StackEntry.TestName) && TestHasRun(e.StackEntry.TestName);
        }
    }
}
