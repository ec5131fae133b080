/*
 * Collects the per-test results of one test task, keyed by test name, together with output text,
 * internal errors, component execution maps and performance data. Pending tests passed to the
 * constructor become result entries, plus one entry for each fixture. Later runs update those
 * entries in place or replace them through AddTest. The failure helpers mark every stored entry as
 * failed with a message. MergeDataFrom folds another output into this one, and both outputs must
 * carry component map arrays of equal length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
	[Serializable]
	public class TestTaskOutput : TaskOutput
	{
		/// <summary>
		/// Not readonly because RemoveTests replaces the whole dictionary.
		/// </summary>
		private Dictionary<TestName, ExecutedTest> _tests = new Dictionary<TestName, ExecutedTest>();
		private readonly List<string> _internalErrors = new List<string>();

		private TestTaskOutput()
		{
		}

		public TestTaskOutput(PerfTracker perfTracker)
		{
			PerfTracker = perfTracker;
		}

		public TestTaskOutput(IList<PendingTest> tests, PerfTracker perfTracker)
		{
			addTests(tests);
			PerfTracker = perfTracker;
		}

		private void addTests(IList<PendingTest> tests)
		{
			TestName lastTestFixtureName = null;

			// Sorting by fixture name puts tests of one fixture next to each other, so the check
			// below adds a fixture entry each time the name changes from the last test's. For
			// example, tests A.x, B.y and A.z are handled as A.x, A.z, B.y and give fixture
			// entries A and B.
			foreach (var test in tests.OrderBy(t => t.TestName.TestFixtureName))
			{
				var pendingTest = new ExecutedTest
				{
					TestName = test.TestName,
					ClassMethod = test.ClassMethod,
					LongDisplayName = test.LongDisplayName,
					FrameworkTimeout = test.FrameworkTimeout ?? new Timeout {IsSet = false},
					SettingOverrides = test.SettingOverrides.TestLevelOverrides
				};

				AddTest(pendingTest);

				if (lastTestFixtureName != test.TestName.TestFixtureName)
				{
					// The fixture entry takes its timeout from the first test of that fixture in
					// sorted order, but its settings from the fixture-level overrides.
					var pendingFixture = new ExecutedTest
					{
						TestName = test.TestName.TestFixtureName,
						ClassMethod = ClassMethodSignature.CreateForClass(test.ClassMethod.ClassNameWithNamespace),
						LongDisplayName = test.ClassMethod.ClassNameWithNamespace,
						FrameworkTimeout = test.FrameworkTimeout ?? new Timeout { IsSet = false },
						SettingOverrides = test.SettingOverrides.FixtureLevelOverrides
					};

					AddTest(pendingFixture);

					lastTestFixtureName = test.TestName.TestFixtureName;
				}
			}
		}

		public PerfTracker PerfTracker { get; set; }

		public TimeSpan GetExecutionTimeForAllTestsInFixture(TestName fixtureName)
		{
			var executionTime = TimeSpan.Zero;

			// Sums over a fresh copy of the stored entries; a fixture with no matching tests
			// yields TimeSpan.Zero.
			foreach (var test in Tests.Where(x => x.TestName.TestFixtureName == fixtureName))
			{
				executionTime += test.TestExecutionTime;
			}

			return executionTime;
		}

		public IList<string> InternalErrors => _internalErrors;

		public string OutputText { get; set; }

		/// <summary>
		/// Each read builds a new list, so adding or removing tests later does not change a list
		/// already returned, though the entries themselves are shared.
		/// </summary>
		public IList<ExecutedTest> Tests => _tests.Values.ToList();

		public bool ContainsTest(TestName testName)
		{
			return _tests.ContainsKey(testName);
		}

		public ExecutedTest GetTestByName(TestName testName)
		{
			// Null is handled here because the dictionary rejects null keys; an unknown name also
			// yields null through TryGetValue.
			if (testName == null)
				return null;

			ExecutedTest test;

			_tests.TryGetValue(testName, out test);

			return test;
		}

		public ComponentTestExecutionMap[] ComponentTestExecutionMaps { get; set; }
		public string[] InconsistentTests { get; set; }

		public void AddTest(ExecutedTest test)
		{
			// Indexer assignment, so a test with an existing name replaces the earlier entry
			// instead of throwing.
			_tests[test.TestName] = test;
		}

		public void RemoveTests(IEnumerable<TestName> testsToRemove)
		{
			// Each name to remove must occur only once, since ToDictionary throws on a repeated
			// key; the remaining tests are then rebuilt into a new dictionary.
			var testsToRemoveDictionary = testsToRemove.ToDictionary(x => x, x => x);
			var tests = _tests.Values.ToList();
			tests.RemoveAll(x => testsToRemoveDictionary.ContainsKey(x.TestName));
			_tests = tests.ToDictionary(x => x.TestName, x => x);
		}

		public void WriteErrorToAllTests(string message)
		{
			foreach (var test in _tests.Values)
			{
				test.Result = ExecutedTest.ExecutionResult.Fail;
				// Replaces any earlier trace, whereas AppendErrorToAllTests keeps it and
				// ApplyFailureToAllKnownTests puts the message first.
				test.TraceOutput = message;
			}
		}

		public void AppendErrorToAllTests(string message)
		{
			foreach (var test in _tests.Values)
			{
				test.Result = ExecutedTest.ExecutionResult.Fail;
				// A null trace plus the message gives just the message.
				test.TraceOutput += message;
			}
		}

		public void AddTestsIndicatingUnexpectedFailure(string message, IEnumerable<TestName> tests)
		{
			foreach (var test in tests)
				AddTest(createTestIndicatingFailure(test, message));

			// Several tests of one fixture yield the same fixture name, and AddTest overwrites, so
			// each fixture ends with a single failed entry.
			foreach (var testFixtureName in tests.Select(t => t.TestFixtureName))
				AddTest(createTestIndicatingFailure(testFixtureName, message));
		}

		public void ApplyFailureToAllKnownTests(string message)
		{
			foreach (var test in _tests.Values)
			{
				test.Result = ExecutedTest.ExecutionResult.Fail;
				// For message "Crash" and trace "x" the result is "Crash\r\n\r\nx".
				test.TraceOutput = message + "\r\n\r\n" + test.TraceOutput;
			}
		}

		private ExecutedTest createTestIndicatingFailure(TestName testName, string message)
		{
			return new ExecutedTest
			{
				TestName = testName,
				TraceOutput = message,
				Result = ExecutedTest.ExecutionResult.Fail
			};
		}

		public void MergeDataFrom(TestTaskOutput output)
		{
			foreach (var test in output.Tests)
			{
				// Results still Unknown are skipped so they do not overwrite local entries; any
				// other incoming result replaces the local one.
				if (test.Result != ExecutedTest.ExecutionResult.Unknown)
					_tests[test.TestName] = test;
			}

			// Tests are already merged by the time this throws.
			if (output.ComponentTestExecutionMaps.Length != ComponentTestExecutionMaps.Length)
				throw new Exception("Component execution maps must be the same length for task output merging");

			for (var i = 0; i < ComponentTestExecutionMaps.Length; i++)
			{
				// Maps are merged slot by slot; a null on either side leaves that slot unchanged.
				if (ComponentTestExecutionMaps[i] != null && output.ComponentTestExecutionMaps[i] != null)
					ComponentTestExecutionMaps[i].MergeDataFrom(output.ComponentTestExecutionMaps[i]);
			}

			// The separator is added even when either side is null or empty.
			OutputText = OutputText + "\r\n" + output.OutputText;
			InternalErrors.AddRange(output.InternalErrors);
			Warnings.AddRange(output.Warnings);

			PerfTracker.AddTrackedPerfDataToContext(output.PerfTracker, null, false);
		}
	}
}
