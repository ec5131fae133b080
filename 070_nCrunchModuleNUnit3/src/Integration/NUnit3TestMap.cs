/*
 * Maps NUnit ids to test names for a batch of pending tests, so ids reported back during a run
 * resolve to a test or its fixture.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

namespace nCrunch.Module.NUnit3.Integration
{
	public class NUnit3TestMap
	{
		IDictionary<string, TestName> _fixturesByNUnitId = new Dictionary<string, TestName>();
		IDictionary<string, TestName> _testsByNUnitId = new Dictionary<string, TestName>();

		public NUnit3TestMap(IList<PendingTest> testsToRun)
		{
			foreach (var pendingTest in testsToRun)
			{
				if (!pendingTest.TestName.IsFixtureTest)
				{
					// One entry may carry several comma-separated ids, each mapped to the same
					// test; a repeated id keeps the last test seen.
					var nunitTestIds = pendingTest.FrameworkMetadata["NUnitId"].Split(',');
					foreach (var testId in nunitTestIds)
						_testsByNUnitId[testId] = pendingTest.TestName;
				
					_fixturesByNUnitId[pendingTest.FrameworkMetadata["NUnitFixtureId"]] = pendingTest.TestName.TestFixtureName;
				}
			}
		}

		public TestName GetFixtureTestNameByNUnitId(string nunitId)
		{
			return _fixturesByNUnitId.TryGet(nunitId);
		}

		public TestName GetTestNameByNUnitId(string nunitId)
		{
			return _testsByNUnitId.TryGet(nunitId);
		}
	}
}
