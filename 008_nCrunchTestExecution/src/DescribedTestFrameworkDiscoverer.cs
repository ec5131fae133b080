/*
 * Pairs a test framework description with a reference to its discoverer in a serializable object
 * whose properties are read-only.
 */
using System;

namespace nCrunch.TestExecution
{
    [Serializable]
    public class DescribedTestFrameworkDiscoverer
    {
        private DescribedTestFrameworkDiscoverer()
        {
        }

        /// <summary>
        /// This constructor is the only place either get-only property is set.
        /// </summary>
        public DescribedTestFrameworkDiscoverer(TestFrameworkDescription description, TestFrameworkDiscovererReference discoverer)
        {
            Description = description;
            Discoverer = discoverer;
        }

        public TestFrameworkDescription Description { get; }
        public TestFrameworkDiscovererReference Discoverer { get; }
    }
}
