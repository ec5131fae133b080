/*
 * Pairs a framework test with its name after splitting and with the distributed capability and
 * duplicate-by-dimension strings; all four values are set only by the constructor.
 */
using nCrunch.Common;

namespace nCrunch.TestExecution
{
    public class SplitFrameworkTest
    {
        public SplitFrameworkTest(TestName splitTestName, FrameworkTest test, string distributedCapability, string duplicateByDimension)
        {
            Test = test;
            DistributedCapability = distributedCapability;
            SplitTestName = splitTestName;
            DuplicateByDimension = duplicateByDimension;
        }

        public TestName SplitTestName { get; private set; }

        public FrameworkTest Test { get; private set; }

        public string DistributedCapability { get; private set; }

        public string DuplicateByDimension { get; private set; }
    }
}
