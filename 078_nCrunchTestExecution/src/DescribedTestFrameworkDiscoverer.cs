/*
 * Pairs a test framework description with a reference to its discoverer; the constructor sets
 * both, and they cannot be changed afterwards.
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

		public DescribedTestFrameworkDiscoverer(TestFrameworkDescription description,
			TestFrameworkDiscovererReference discoverer)
		{
			Description = description;
			Discoverer = discoverer;
		}

		public TestFrameworkDescription Description { get; }
		public TestFrameworkDiscovererReference Discoverer { get; }
	}
}
