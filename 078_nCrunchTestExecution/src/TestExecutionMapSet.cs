/*
 * Pairs per-component execution maps with plain per-test execution maps by array index. Null
 * component slots are skipped in both directions.
 */
using System;
using nCrunch.Common;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class TestExecutionMapSet
    {
        private readonly ComponentTestExecutionMap[] _maps;

        public ComponentTestExecutionMap[] Maps => _maps;

        public TestExecutionMapSet(ComponentTestExecutionMap[] maps)
        {
            _maps = maps;
        }

        /// <summary>
        /// Entry i of testExecutionMaps must belong to _maps[i]. A longer input array throws
        /// IndexOutOfRangeException, and a shorter one leaves the remaining components unchanged.
        /// </summary>
        public void MergeWithTestExecutionMaps(TestExecutionMap[] testExecutionMaps)
        {
            for (int i = 0; i < testExecutionMaps.Length; i++)
            {
                TestExecutionMap executionMap = testExecutionMaps[i];
                ComponentTestExecutionMap map = _maps[i];
                map?.StoreTestExecutionResults(executionMap);
            }
        }

        public TestExecutionMap[] CreateExecutionMapsForTest(TestName test)
        {
            // The result has the same length and slot order as _maps, and null slots stay null, so
            // it can be passed back to MergeWithTestExecutionMaps.
            TestExecutionMap[] executionMaps = new TestExecutionMap[_maps.Length];
            for (int i = 0; i < _maps.Length; i++)
            {
                ComponentTestExecutionMap map = _maps[i];
                if (map != null)
                    executionMaps[i] = map.CreateExecutionMapForTest(test);
            }

            return executionMaps;
        }
    }
}
