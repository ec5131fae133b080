/*
 * Builds the CoverageMarker for one source line from the line, entry and exception coverage points
 * that touch it. CreateMarker first drops tests that are filtered out or missing. If any
 * non-fixture test starts on the line, it returns an entry marker coloured by those tests'
 * results. Otherwise it sorts each covering test into passing or failing and current or
 * out-of-date counts, sums execution times and packs test ids with their times. Colours and the
 * timing aggregation are read once from client settings in the constructor, and the engine-mode
 * selector from the same settings decides which tests count at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Model.TestSelectorExpressions;
using static nCrunch.Client.Model.TestSelectorExpressions.Nodes;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
	public class MarkerFactory
	{
		private readonly bool _includeExecutionTimes;
		private readonly LightweightColor _markerColorNoCoverage;
		private readonly LightweightColor _markerColorFailingCoverage;
		private readonly LightweightColor _markerColorPassingCoverage;
		private readonly PerformanceAggregationType _markerPerformanceAggregationType;
		private readonly IModelDataStore _dataStore;
		/// <summary>
		/// Test names the marker is limited to; null means no limit, which also changes how
		/// CreateMarker treats entry and exception points.
		/// </summary>
		private readonly HashSet<TestName> _filterTargets;
		private readonly SecondaryMarkerColorCalculator _colorCalculator;
		private readonly SelectorNode _engineModeCoverageFilter;
		private readonly bool _engineModeCoverageFilterActive;

		public MarkerFactory(bool includeExecutionTimes, HashSet<TestName> filterTargets)
		{
			_filterTargets = filterTargets;
			_includeExecutionTimes = includeExecutionTimes;
			_dataStore = ServiceLocator.Get<IModelDataStore>();
			_colorCalculator = new SecondaryMarkerColorCalculator();

			var settings = ServiceLocator.Get<ClientSettings>();
			_engineModeCoverageFilter = settings.ShowCoverageForTests.Get<SelectorNode>();
			// A selector that is the True node matches every test, so it is treated as inactive
			// and never evaluated.
			_engineModeCoverageFilterActive = !(_engineModeCoverageFilter is True);

			_markerColorNoCoverage = settings.MarkerColorNoCoverage.Get<LightweightColor>();
			_markerColorFailingCoverage = settings.MarkerColorFailingCoverage.Get<LightweightColor>();
			_markerColorPassingCoverage = settings.MarkerColorPassingCoverage.Get<LightweightColor>();

			_markerPerformanceAggregationType = settings.MarkerPerformanceAggregationType.Get<PerformanceAggregationType>();
		}

		/// <summary>
		/// Returns the test unchanged when the engine-mode selector is inactive or matches it, and
		/// null otherwise so callers skip it.
		/// </summary>
		private ModelTest getTestConsideringEngineModeFilter(ModelTest test)
		{
			if (!_engineModeCoverageFilterActive || _engineModeCoverageFilter.Evaluate(test))
				return test;

			return null;
		}

		/// <summary>
		/// Same check by name, and also null when the data store holds no test under that name.
		/// </summary>
		private ModelTest getTestConsideringEngineModeFilter(TestName testName)
		{
			var test = _dataStore.GetTest(testName);
			if (test == null)
				return null;

			if (!_engineModeCoverageFilterActive || _engineModeCoverageFilter.Evaluate(test))
				return test;

			return null;
		}

		/// <summary>
		/// Shared empty sequences put in place of null inputs, so the rest of CreateMarker can
		/// enumerate without null checks.
		/// </summary>
		private static readonly IEnumerable<IVisibleLineCoveragePoint> _noLinePoints = new IVisibleLineCoveragePoint[0];
		private static readonly IEnumerable<ExceptionCoveragePoint> _noExceptionPoints = new ExceptionCoveragePoint[0];
		private static readonly IEnumerable<EntryCoveragePoint> _noEntryPoints = new EntryCoveragePoint[0];

		/// <summary>
		/// Keeps entry points whose tests are not fixture tests and still exist in the data store.
		/// The result is an array, so later Any calls do not query the store again.
		/// </summary>
		private EntryCoveragePoint[] getChildTestEntryPoints(IEnumerable<EntryCoveragePoint> entryPoints)
		{
			return entryPoints
				.Where(t => !t.Test.TestName.IsFixtureTest && _dataStore.GetTest(t.Test.TestName) != null)
				.ToArray();
		}

		public CoverageMarker CreateMarker(IEnumerable<IVisibleLineCoveragePoint> linePoints, IEnumerable<EntryCoveragePoint> entryPoints, IEnumerable<ExceptionCoveragePoint> exceptionPoints, RdiScope startingScope, RdiScope endingScope, int lineIndex)
		{
			// Null comes back only when there is nothing to show: no line points and no entry or
			// exception points. An empty but non-null linePoints still yields a no-coverage
			// marker.
			if (linePoints == null && (entryPoints == null || !entryPoints.Any()) && (exceptionPoints == null || !exceptionPoints.Any()))
				return null;

			if (linePoints == null)
				linePoints = _noLinePoints;

			if (entryPoints == null)
				entryPoints = _noEntryPoints;

			if (exceptionPoints == null)
				exceptionPoints = _noExceptionPoints;

			// With no filter targets, exceptions take precedence, and entry points are only looked
			// at when there are no exception points. With filter targets, line and exception
			// points are narrowed to the targets, but entry points are not.
			if (_filterTargets == null)
			{
				if (exceptionPoints.Any())
					exceptionPoints = exceptionPoints.Where(e => testExistsAndHasRun(e.StackEntry.TestName));
				else if (entryPoints.Any())
				{
					entryPoints = getChildTestEntryPoints(entryPoints);
					if (entryPoints.Any())
						return createTestEntryMarker(entryPoints, lineIndex, startingScope, endingScope);
				}
			}
			else
			{
				linePoints = linePoints.Where(t => _filterTargets.Contains(t.GetTest().TestName));
				exceptionPoints = exceptionPoints.Where(e => _filterTargets.Contains(e.StackEntry.TestName) && testExistsAndHasRun(e.StackEntry.TestName));

				entryPoints = getChildTestEntryPoints(entryPoints);
				if (entryPoints.Any())
					return createTestEntryMarker(entryPoints, lineIndex, startingScope, endingScope);
			}

			// A fixed colour is set when exceptions exist (failing or passing, by the throwing
			// tests) or when no line points remain (the no-coverage colour). Otherwise the colour
			// is left for the marker to work out from its counts.
			LightweightColor? overriddenColor = null;

			if (exceptionPoints.Any())
				overriddenColor = getColorBasedOnCoveringExceptions(exceptionPoints);
			else if (!linePoints.Any())
				overriddenColor = _markerColorNoCoverage;

			var result = new CoverageMarker();
			var fields = result.Fields;
			var executionTimesEnumerator = linePoints.GetEnumerator();
			var realCoveringTestCount = 0;
			// Sized for every line point, but only the first realCoveringTestCount slots are
			// filled, so tests skipped below leave trailing zeros.
			var executionTimesByNumericId = new ulong[linePoints.Count()];

			fields.StartingScope = startingScope.DurableId;
			fields.EndingScope = endingScope.DurableId;

			while (executionTimesEnumerator.MoveNext())
			{
				var point = executionTimesEnumerator.Current;

				var test = getTestConsideringEngineModeFilter(point.GetTest());
				var executionOutput = test?.ExecutionOutput;
				if (executionOutput == null || test.IsRemoved)
					continue;

				var executionTimeInMilliseconds = point.GetExecutionTime();
				// ORs the test's numeric id with the execution time shifted up 32 bits. For
				// example, id 7 with 250 ms gives 250 × 2^32 + 7.
				executionTimesByNumericId[realCoveringTestCount] = test.NumericId | (ulong)executionTimeInMilliseconds << 32;

				// A test counts as out of date while its result is stale or any task is executing
				// it. Each counted test lands in exactly one of the four tallies.
				var testIsOutOfDate = test.IsOutOfDate.Value || test.NumberOfTasksExecutingThisTest > 0;
				if (testIsOutOfDate && executionOutput.IsPass)
					fields.NumberOfOutOfDatePassingTests++;
				else if (executionOutput.IsPass)
					fields.NumberOfCurrentPassingTests++;
				else if (testIsOutOfDate)
					fields.NumberOfOutOfDateFailingTests++;
				else
					fields.NumberOfCurrentFailingTests++;

				fields.TotalExecutionTimeInMilliseconds += executionTimeInMilliseconds;

				if (executionTimeInMilliseconds > fields.MaxExecutionTimeInMilliseconds)
					fields.MaxExecutionTimeInMilliseconds = executionTimeInMilliseconds;

				realCoveringTestCount++;
			}

			// Integer average over counted tests: 300 ms over 4 tests gives 75, and 10 ms over 3
			// gives 3. With no counted tests it is 0 instead of dividing by zero.
			if (realCoveringTestCount == 0)
				fields.AverageExecutionTimeInMilliseconds = 0;
			else
				fields.AverageExecutionTimeInMilliseconds = (uint)((ulong)fields.TotalExecutionTimeInMilliseconds / (uint)realCoveringTestCount);

			uint relevantExecutionTime;

			// Any setting other than Average or Sum falls to the default and uses the slowest
			// test's time.
			switch (_markerPerformanceAggregationType)
			{
				case PerformanceAggregationType.Average:
					relevantExecutionTime = fields.AverageExecutionTimeInMilliseconds;
					break;

				case PerformanceAggregationType.Sum:
					relevantExecutionTime = fields.TotalExecutionTimeInMilliseconds;
					break;

				default:
					relevantExecutionTime = fields.MaxExecutionTimeInMilliseconds;
					break;
			}

			// Without a fixed colour, the marker gets the three setting colours, the calculator
			// and the relevant time so it can colour itself later. With a fixed colour, the
			// secondary colour keeps that colour's alpha but takes its RGB from the calculator's
			// result for the relevant time.
			if (!overriddenColor.HasValue)
			{
				fields.RelevantExecutionTimeInMilliseconds = relevantExecutionTime;
				result.SecondaryColorCalculator = _colorCalculator;
				result.MarkerColorFailingCoverage = _markerColorFailingCoverage;
				result.MarkerColorNoCoverage = _markerColorNoCoverage;
				result.MarkerColorPassingCoverage = _markerColorPassingCoverage;
			}
			else
			{
				result.Color = overriddenColor.Value;
				var slowIntensity = _colorCalculator.CalculateSecondaryMarkerColor(overriddenColor.Value, relevantExecutionTime);
				result.SecondaryColor = new LightweightColor(overriddenColor.Value.Alpha, slowIntensity.Red, slowIntensity.Green, slowIntensity.Blue);
			}

			result.EnteringTests = new SimplifiedTest[0];
			result.CoveringTestNumericIdsWithExecutionTimes = executionTimesByNumericId;
			result.TestCount = realCoveringTestCount;

			if (!exceptionPoints.Any())
				result.CoveringExceptions = new InlineException[0];
			else
				result.CoveringExceptions = exceptionPoints.Select(mapExceptionStackEntryToInlineException).ToArray();

			// Marker line numbers are 1-based, while lineIndex is 0-based.
			result.LineNumber = lineIndex + 1;
			result.IncludeExecutionTimes = _includeExecutionTimes;

			return result;
		}

		/// <summary>
		/// Drops exception points from tests that are missing, excluded by the engine-mode
		/// selector, or not yet run.
		/// </summary>
		private bool testExistsAndHasRun(TestName testName)
		{
			var test = getTestConsideringEngineModeFilter(testName);
			return test != null && test.HasRun;
		}

		/// <summary>
		/// Both colours come from the entering tests' results, and the marker carries no
		/// covering-test times or exceptions.
		/// </summary>
		private CoverageMarker createTestEntryMarker(IEnumerable<EntryCoveragePoint> enteringTests, int lineIndex, RdiScope startingScope, RdiScope endingScope)
		{
			var testBasedColor = getColorBasedOnTests(enteringTests);
			return new CoverageMarker
			{
				Color = testBasedColor,
				SecondaryColor = testBasedColor,
				EnteringTests = enteringTests.Select(t => new SimplifiedTest(t.Test)).ToArray(),
				CoveringTestNumericIdsWithExecutionTimes = Empty<ulong>.Array,
				CoveringExceptions = new InlineException[0],
				LineNumber = lineIndex + 1,
				Fields = {StartingScope = startingScope.DurableId, EndingScope = endingScope.DurableId}
			};
		}

		/// <summary>
		/// Chooses by priority: any current failure gives the failing colour, any stale failure a
		/// faded failing colour, any current pass the passing colour, and otherwise a faded passing
		/// colour.
		/// </summary>
		private LightweightColor getColorBasedOnCoveringExceptions(IEnumerable<ExceptionCoveragePoint> exceptionPoints)
		{
			var testData = exceptionPoints.Select(e => getTestConsideringEngineModeFilter(e.StackEntry.TestName)).ToArray();

			if (testData.Any(t => t.ExecutionOutput.IsFail && !t.IsOutOfDate.Value))
				return _markerColorFailingCoverage;
			if (testData.Any(t => t.ExecutionOutput.IsFail))
				return _markerColorFailingCoverage.Fade();
			if (testData.Any(t => !t.IsOutOfDate.Value))
				return _markerColorPassingCoverage;

			return _markerColorPassingCoverage.Fade();
		}

		/// <summary>
		/// Any run and failed test gives the failing colour, faded unless one of those failures is
		/// current. Otherwise, if any test has run, the passing colour is used, faded when any
		/// entering test is out of date or executing. If none has run, the no-coverage colour is
		/// used.
		/// </summary>
		private LightweightColor getColorBasedOnTests(IEnumerable<EntryCoveragePoint> entryPoints)
		{
			if (entryPoints.Any(x => x.Test.HasRun && x.Test.ExecutionOutput.IsFail))
			{
				if (containsSolidFailingTests(entryPoints))
					return _markerColorFailingCoverage;

				return _markerColorFailingCoverage.Fade();
			}

			if (entryPoints.Any(x => x.Test.HasRun))
			{
				if (entryPoints.Any(x => x.Test.IsOutOfDate.Value || x.Test.IsExecuting))
					return _markerColorPassingCoverage.Fade();

				return _markerColorPassingCoverage;
			}

			return _markerColorNoCoverage;
		}

		private InlineException mapExceptionStackEntryToInlineException(ExceptionCoveragePoint point)
		{
			return new InlineException(point.StackEntry.TestName, point.StackEntry);
		}

		/// <summary>
		/// A solid failure is a test that has run, failed and is not out of date.
		/// </summary>
		private bool containsSolidFailingTests(IEnumerable<EntryCoveragePoint> testResults)
		{
			return testResults.Any(x => x.Test.HasRun && x.Test.ExecutionOutput.IsFail && !x.Test.IsOutOfDate.Value);
		}
	}
}
