/*
 * Resolves the integer test index stored with each persisted stack entry to a test name, either
 * one fixed name for all entries or a lookup in a per-stream map.
 */
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.Client.Model.Persistence
{
    internal class ParsedExceptionTestSource
    {
        private readonly TestName _testId;
        private readonly Dictionary<int, TestName> _testIdsInStream;

        public ParsedExceptionTestSource(TestName testId)
        {
            _testId = testId;
        }

        public ParsedExceptionTestSource(Dictionary<int, TestName> testIdsInStream)
        {
            _testIdsInStream = testIdsInStream;
        }

        public TestName GetTestId(int testNumericalIndex)
        {
            // With a fixed name the index is ignored.
            if (_testId != null)
                return _testId;

            return _testIdsInStream[testNumericalIndex];
        }
    }
}
