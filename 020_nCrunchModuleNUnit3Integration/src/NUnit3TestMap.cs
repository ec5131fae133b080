/*
 * Translates the NUnit ids found in event messages back into test names, built once from the tests
 * about to run. Test ids and fixture ids are kept in separate lookups because suite events and
 * test events are resolved differently.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

namespace nCrunch.Module.NUnit3.Integration
{
	public class NUnit3TestMap
	{
		private readonly IDictionary<string, TestName> _fixturesByNUnitId = new Dictionary<string, TestName>();
		private readonly IDictionary<string, TestName> _testsByNUnitId = new Dictionary<string, TestName>();

		public NUnit3TestMap(IList<PendingTest> testsToRun)
		{
			foreach (var test in testsToRun)
			{
				// Fixture tests themselves are skipped, and a fixture's name is recorded through
				// the fixture id of each of its child tests.
				if (test.TestName.IsFixtureTest)
					continue;

				var nunitMethodIdList = test.FrameworkMetadata[NUnit3MetadataKeys.NUnitId];
				// The entry may hold several comma-separated ids, all mapping to the same test. If
				// an id repeats across tests, the last test wins.
				var nunitMethodId = nunitMethodIdList.Split(',');
				foreach (var id in nunitMethodId)
					_testsByNUnitId[id] = test.TestName;

				_fixturesByNUnitId[test.FrameworkMetadata[NUnit3MetadataKeys.NUnitFixtureId]] = test.TestName.TestFixtureName;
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
