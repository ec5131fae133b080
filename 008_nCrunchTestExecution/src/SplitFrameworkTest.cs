using nCrunch.Common;

namespace nCrunch.TestExecution
{
    /// <summary>
    /// Encapsulates a framework test that has a distributed tests capability. The container holds
    /// the flattened test name that includes the distribution capability fixture and/or category,
    /// a reference to the original test and references to the distributed capability and duplicate-by
    /// dimension members.
    /// </summary>
    public class SplitFrameworkTest
    {
        /// <summary>
        /// No argument is checked, so null values for the test, capability or dimension are stored
        /// as given.
        /// </summary>
        public SplitFrameworkTest(TestName splitTestName, FrameworkTest test, string distributedCapability, string duplicateByDimension)
        {
            // All four values are set only here; the private setters leave the instance unchanged
            // after construction.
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
