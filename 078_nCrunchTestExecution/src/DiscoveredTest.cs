/*
 * Records one test found during discovery: its name, its discovery data and a transient
 * class-method identifier. The identifier is fixed at construction, while the other two can be
 * reassigned.
 */
using System;
using nCrunch.Common;

namespace nCrunch.TestExecution
{
	[Serializable]
	public class DiscoveredTest
	{
		private DiscoveredTest()
		{
		}

		public DiscoveredTest(TestName testName, TestDiscoveryData discoveryData, TransientClassMethodIdentifier transientIdentifier)
		{
			TestName = testName;
			DiscoveryData = discoveryData;
			TransientIdentifier = transientIdentifier;
		}

		public TestName TestName { get; set; }
		public TestDiscoveryData DiscoveryData { get; set; }
		public TransientClassMethodIdentifier TransientIdentifier { get; private set; }

		public override string ToString()
		{
			return $"[DiscoveredTest: {TestName}]";
		}
	}
}
