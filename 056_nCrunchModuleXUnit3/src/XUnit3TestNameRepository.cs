/*
 * Maps xUnit identifiers back to NCrunch test names during a run: tests by their xUnit unique ID,
 * and fixtures by parameterised fixture name or by an xUnit unique ID added later.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

namespace nCrunch.Module.XUnit3
{
    public class XUnit3TestNameRepository
    {
        private Dictionary<string, TestName> _testNamesByXunitUniqueId;
        private Dictionary<string, TestName> _fixtureNamesByXunitName;
        private Dictionary<string, TestName> _fixtureNamesByXunitUniqueId;
        public XUnit3TestNameRepository(IList<PendingTest> testsToRun)
        {
            _testNamesByXunitUniqueId = new Dictionary<string, TestName>(testsToRun.Count);
            // The capacity of three times the test count is only a sizing hint.
            _fixtureNamesByXunitUniqueId = new Dictionary<string, TestName>(testsToRun.Count * 3);
            // Many tests share a fixture, so duplicate fixture names are collapsed into a single
            // entry.
            _fixtureNamesByXunitName = testsToRun.ToDictionaryDiscardingDuplicates(t => t.TestName.FixtureNameWithParameters,
                t => t.TestName.TestFixtureName);

            foreach (var test in testsToRun)
                _testNamesByXunitUniqueId[test.FrameworkMetadata["XUnit3UniqueId"]] = test.TestName;
        }

        public void AddFixtureUniqueId(TestName fixtureName, string xunitUniqueId)
            => _fixtureNamesByXunitUniqueId[xunitUniqueId] = fixtureName;

        public TestName GetTestNameForTest(string uniqueId) => _testNamesByXunitUniqueId.TryGet(uniqueId);
        public TestName GetTestNameForFixtureByXunitName(string xunitFixtureName) => _fixtureNamesByXunitName.TryGet(xunitFixtureName);
        public TestName GetTestNameForFixtureByXunitUniqueId(string uniqueId) => _fixtureNamesByXunitUniqueId.TryGet(uniqueId);
    }
}
