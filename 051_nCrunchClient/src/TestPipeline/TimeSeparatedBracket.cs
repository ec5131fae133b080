/*
 * Collects test groups whose expected test-plus-fixture time is strictly below a per-group limit,
 * or any group when forced. The total time limit is stored and exposed but not checked here.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Client.TestPipeline
{
    public class TimeSeparatedBracket: IBracket
    {
        private TimeSpan _maxTotalExecutionTime;
        private TimeSpan _maxTestExecutionTime;

        private IList<TestPipelineGroup> _tests = new List<TestPipelineGroup>();
        
        public TimeSeparatedBracket(TimeSpan maxTotalExecutionTime, TimeSpan maxTestExecutionTime)
        {
            _maxTestExecutionTime = maxTestExecutionTime;
            _maxTotalExecutionTime = maxTotalExecutionTime;
        }
        
        public TimeSpan MaxTotalExecutionTime
        {
            get { return _maxTotalExecutionTime; }
        }
        
        public IList<TestPipelineGroup> TestGroups
        {
            get { return _tests; }
        }
        
        /// <summary>
        /// For example, with a 5s limit, a group expecting 3s plus 2s of fixture time is rejected
        /// because the comparison is strict. Force adds the group regardless.
        /// </summary>
        public bool TryAcceptTests(TestPipelineGroup testGroup, bool force)
        {
            if (force || testGroup.ExpectedExecutionTime + testGroup.ExpectedFixtureExecutionTime < _maxTestExecutionTime)
            {
                TestGroups.Add(testGroup);
                return true;
            }
            
            return false;
        }
    }
}
