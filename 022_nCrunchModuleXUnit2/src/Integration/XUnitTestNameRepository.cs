using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration;

/// <summary>
/// Maps the xUnit test cases and classes of a run back to the runner's own test and fixture
/// names.
/// </summary>
public class XUnitTestNameRepository
{
    private readonly Dictionary<string, TestName> _testNamesByXunitUniqueId;
    private readonly Dictionary<string, TestName> _fixtureNamesByXunitName;

    public XUnitTestNameRepository(IList<PendingTest> testsToRun)
    {
        _testNamesByXunitUniqueId = new Dictionary<string, TestName>(testsToRun.Count);
        // The fixture name is the xUnit class name, as discovery made it.
        _fixtureNamesByXunitName = testsToRun.ToDictionaryDiscardingDuplicates(t => t.TestName.FixtureNameWithParameters, t => t.TestName.TestFixtureName);
    }

    public void AddTestName(ITestCase testCase, TestName testName)
    {
        _testNamesByXunitUniqueId[testCase.UniqueID] = testName;
    }

    public TestName GetTestNameForTest(ITestCase testCase) => _testNamesByXunitUniqueId.TryGet(testCase.UniqueID);

    public TestName GetTestNameForFixtureByXunitName(string xunitClassName) => _fixtureNamesByXunitName.TryGet(xunitClassName);
}
