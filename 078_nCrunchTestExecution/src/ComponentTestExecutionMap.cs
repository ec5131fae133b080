/*
 * Collects per-test coverage for one snapshot component. Each test gets a position in a list of
 * known tests, and its executed lines and covered class marker indexes are stored by that
 * position. A test starts in the unexecuted set when the map is built from the expected tests and
 * leaves it once results are stored for it or merged in from another map. The usual order is
 * CreateExecutionMapForTest to get a TestExecutionMap that carries the test's position, then
 * StoreTestExecutionResults with that map after the test runs. GetExecutedLinesByTest turns
 * everything into RawCoverageDataForTest records, and the map can write and read itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Serialization;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.TestExecution
{
	[RequiresTypeForSerialization(typeof(MemberId))]
	[RequiresTypeForSerialization(typeof(TestName))]
	public class ComponentTestExecutionMap : ISelfSerializable
	{
		private HashSet<TestName> _unexecutedTests;
		private List<TestName> _knownTestIds;
		/// <summary>
		/// Reverse index of _knownTestIds, so a test's position is found without scanning the list.
		/// </summary>
		private Dictionary<TestName, int> _knownTestIdPositions;
		/// <summary>
		/// Both per-test dictionaries are keyed by position, and StoreTestExecutionResults and
		/// MergeDataFrom write them together.
		/// </summary>
		private Dictionary<int, long[]> _executedLinesByTest;
		private Dictionary<int, int[]> _coveredClassMarkerIndexesByTest;

		private ComponentTestExecutionMap()
		{
		}

		private void initialise()
		{
			_knownTestIds = new List<TestName>();
			_knownTestIdPositions = new Dictionary<TestName, int>();
			_executedLinesByTest = new Dictionary<int, long[]>();
			_coveredClassMarkerIndexesByTest = new Dictionary<int, int[]>();
		}

		/// <summary>
		/// Mirrors Serialize field for field, so the two must change together. initialise runs
		/// first because the private constructor leaves the collections null.
		/// </summary>
		public void Deserialize(DeserializationContext context)
		{
			initialise();

			SnapshotComponentMappingId = context.Reader.ReadInt32();
			NumberOfLineMarkers = context.Reader.ReadInt32();
			NumberOfClasses = context.Reader.ReadInt32();
			_unexecutedTests = new HashSet<TestName>();

			int knownTestCount = context.Reader.ReadInt32();

			for (int i = 0; i < knownTestCount; i++)
			{
				TestName testName = context.Serializer.DeserializeKnownType<TestName>(context);
				_knownTestIds.Add(testName);

				int length = context.Reader.ReadInt32();

				// The stored line count only marks presence here; the decompressor gets just the
				// compressed bytes. Only tests that have line data are entered in
				// _knownTestIdPositions.
				if (length >= 0)
				{
					int compressedLength = context.Reader.ReadInt32();
					_executedLinesByTest[i] = ExecutionMapLineCompressor.DecompressLines(context.Reader.ReadBytes(compressedLength));
					_knownTestIdPositions[testName] = i;
				}

				int numberOfClasses = context.Reader.ReadInt32();

				if (numberOfClasses >= 0)
				{
					int[] coveredClasses = new int[numberOfClasses];

					for (int j = 0; j < numberOfClasses; j++)
					{
						coveredClasses[j] = context.Reader.ReadInt32();
					}

					_coveredClassMarkerIndexesByTest[i] = coveredClasses;
				}
			}

			knownTestCount = context.Reader.ReadInt32();

			while (knownTestCount > 0)
			{
				_unexecutedTests.Add(context.Serializer.DeserializeKnownType<TestName>(context));
				knownTestCount--;
			}
		}

		/// <summary>
		/// Layout: three header ints and the known test count, then for each test its name, a line
		/// count or -1, the compressed length and bytes, a class count or -1 and the class indexes,
		/// and last the unexecuted tests.
		/// </summary>
		public void Serialize(SerializationContext context)
		{
			context.Writer.Write(SnapshotComponentMappingId);
			context.Writer.Write(NumberOfLineMarkers);
			context.Writer.Write(NumberOfClasses);

			context.Writer.Write(_knownTestIds.Count);

			for (int i = 0; i < _knownTestIds.Count; i++)
			{
				TestName testName = _knownTestIds[i];

				context.Serializer.SerializeKnownType(context, testName);

				long[] lines = _executedLinesByTest.TryGet(i);

				if (lines == null)
				{
					context.Writer.Write(-1);
				}
				else
				{
					context.Writer.Write(lines.Length);
					byte[] compressedLines = ExecutionMapLineCompressor.CompressLines(lines);
					context.Writer.Write(compressedLines.Length);
					context.Writer.Write(compressedLines);
				}

				int[] coveredClasses = _coveredClassMarkerIndexesByTest.TryGet(i);

				if (coveredClasses == null)
				{
					context.Writer.Write(-1);
				}
				else
				{
					context.Writer.Write(coveredClasses.Length);

					for (int j = 0; j < coveredClasses.Length; j++)
					{
						context.Writer.Write(coveredClasses[j]);
					}
				}
			}

			context.Writer.Write(_unexecutedTests.Count);

			foreach (TestName unexecutedTest in _unexecutedTests)
			{
				context.Serializer.SerializeKnownType(context, unexecutedTest);
			}
		}

		public ComponentTestExecutionMap(int snapshotComponentMappingId, int numberOfLineMarkers, int numberOfClasses, IList<TestName> expectedTestsToExecute)
		{
			initialise();

			// Duplicate expected tests collapse into one entry.
			_unexecutedTests = expectedTestsToExecute.ToHashSet();

			NumberOfLineMarkers = numberOfLineMarkers;
			NumberOfClasses = numberOfClasses;
			SnapshotComponentMappingId = snapshotComponentMappingId;
		}

		public ExecutionMapSpecification GetSpecification()
		{
			return new ExecutionMapSpecification(SnapshotComponentMappingId, NumberOfLineMarkers, NumberOfClasses);
		}

		public int NumberOfClasses { get; private set; }
		public int NumberOfLineMarkers { get; private set; }
		public int SnapshotComponentMappingId { get; private set; }

		/// <summary>
		/// Copies results from another map, adding unknown tests at the end. Every test in the
		/// source must have line data, or this throws. New tests are also added to
		/// _knownTestIdPositions here.
		/// </summary>
		public void MergeDataFrom(ComponentTestExecutionMap componentTestExecutionMap)
		{
			for (int i = 0; i < componentTestExecutionMap._knownTestIds.Count; i++)
			{
				TestName testName = componentTestExecutionMap._knownTestIds[i];

				int positionInMap;

				// Positions are translated because the source map may order its tests differently:
				// a test at 0 there and at 1 here has its data stored at 1.
				if (!_knownTestIdPositions.TryGetValue(testName, out positionInMap))
				{
					positionInMap = _knownTestIds.Count;
					_knownTestIds.Add(testName);
					_knownTestIdPositions[testName] = positionInMap;
				}

				if (componentTestExecutionMap._executedLinesByTest.TryGet(i) == null)
				{
					throw new Exception("Execution coverage results were not reported for test: " + testName);
				}

				_executedLinesByTest[positionInMap] = componentTestExecutionMap._executedLinesByTest[i];
				_coveredClassMarkerIndexesByTest[positionInMap] = componentTestExecutionMap._coveredClassMarkerIndexesByTest[i];
				_unexecutedTests.Remove(testName);
			}
		}

		public IList<RawCoverageDataForTest> GetExecutedLinesByTest()
		{
			// Each stored entry is paired with its class data by the same position, and the
			// indexer throws if a position has lines but no class entry. Unexecuted tests are
			// added with empty arrays, so every expected test appears.
			var result = _executedLinesByTest.Select(p => new RawCoverageDataForTest(_knownTestIds[p.Key], p.Value, _coveredClassMarkerIndexesByTest[p.Key])).ToList();

			foreach (TestName unexecutedTest in _unexecutedTests)
			{
				result.Add(new RawCoverageDataForTest(unexecutedTest, new long[0], new int[0]));
			}

			return result;
		}

		public TestExecutionMap CreateNullExecutionMap()
		{
			// Position -1 matches no known test.
			return new TestExecutionMap(-1, NumberOfLineMarkers, NumberOfClasses);
		}

		/// <summary>
		/// Adds an unseen test at the end of the list or reuses its existing position, so two calls
		/// for one test give the same position.
		/// </summary>
		public TestExecutionMap CreateExecutionMapForTest(TestName testIdentifier)
		{
			int positionInMap;

			if (!_knownTestIdPositions.TryGetValue(testIdentifier, out positionInMap))
			{
				_knownTestIds.Add(testIdentifier);
				positionInMap = _knownTestIds.Count - 1;
				_knownTestIdPositions[testIdentifier] = positionInMap;
			}

			return new TestExecutionMap(positionInMap, NumberOfLineMarkers, NumberOfClasses);
		}

		public void StoreTestExecutionResults(TestExecutionMap map)
		{
			long[] linesExecuted = map.GetExecutedLines();
			int[] coveredClassMarkerIndexes = map.GetCoveredClasses();

			_executedLinesByTest[map.TestPositionInMasterMap] = linesExecuted;
			_coveredClassMarkerIndexesByTest[map.TestPositionInMasterMap] = coveredClassMarkerIndexes;

			if (map.TestPositionInMasterMap < 0 || map.TestPositionInMasterMap >= _knownTestIds.Count)
			{
				throw new Exception("Test execution position is out of range (position = " + map.TestPositionInMasterMap + " of max " + _knownTestIds.Count);
			}

			// Removing the test from the unexecuted set stops GetExecutedLinesByTest from adding
			// an empty record for a test that has real results.
			_unexecutedTests.Remove(_knownTestIds[map.TestPositionInMasterMap]);
		}

		private static int[] getCoveredClasses(TestExecutionMap map)
		{
			int coveredClasses = 0;

			int numberOfClassMarkers = map.NumberOfClassMarkers;
			for (var i = 0; i < numberOfClassMarkers; i++)
			{
				if (map.ClassIsCovered(i))
				{
					coveredClasses++;
				}
			}

			int[] result = new int[coveredClasses];
			int itor = 0;

			for (int i = 0; i < map.NumberOfClassMarkers; i++)
			{
				if (map.ClassIsCovered(i))
				{
					result[itor] = i;
					itor++;
				}
			}

			return result;
		}
	}

	/// <summary>
	/// Plain holder for one test's executed lines and covered class marker indexes.
	/// </summary>
	public class RawCoverageDataForTest
	{
		public RawCoverageDataForTest(TestName testName, long[] executedLines, int[] coveredClassMarkerIndexes)
		{
			TestName = testName;
			ExecutedLines = executedLines;
			CoveredClassMarkerIndexes = coveredClassMarkerIndexes;
		}

		public TestName TestName { get; private set; }
		public long[] ExecutedLines { get; private set; }
		public int[] CoveredClassMarkerIndexes { get; private set; }
	}
}
