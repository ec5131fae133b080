/*
 * Keeps one component execution map per index and matches it by position with arrays of test
 * execution maps, either storing results into it or producing a map for one test. Null slots in
 * the stored array are skipped both ways.
 */
using System;
using nCrunch.Common;
using nCrunch.TestRuntime;

namespace nCrunch.TestExecution
{
	[Serializable]
	public class TestExecutionMapSet
	{
		private readonly ComponentTestExecutionMap[] _maps;

		public TestExecutionMapSet (ComponentTestExecutionMap[] maps)
		{
			// The caller's array is kept, not copied, and the Maps getter returns the same
			// reference.
			_maps = maps;
		}

		public void MergeWithTestExecutionMaps (TestExecutionMap[] testExecutionMaps)
		{
			// The input must be no longer than the stored array, because _maps[i] is read for
			// every input index.
			for (int i = 0; i < testExecutionMaps.Length; i++)
			{
				var representation = testExecutionMaps[i];
				var data = _maps[i];

				if (data != null)
					data.StoreTestExecutionResults (representation);
			}
		}

		public TestExecutionMap[] CreateExecutionMapsForTest (TestName test)
		{
			// The result has one slot per stored map: for stored [A, null, B] it becomes [A's map
			// for the test, null, B's map for the test].
			var testExecutionMapsForEachSource = new TestExecutionMap[_maps.Length];
			for (int i = 0; i < _maps.Length; i++)
			{
				var testExecutionMapForThisSource = _maps[i];
				if (testExecutionMapForThisSource != null)
					testExecutionMapsForEachSource[i] = testExecutionMapForThisSource.CreateExecutionMapForTest (test);
			}

			return testExecutionMapsForEachSource;
		}

		public ComponentTestExecutionMap[] Maps
		{
			get { return _maps; }
		}
	}
}
