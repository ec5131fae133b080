/*
 * Keeps raw xUnit test cases keyed by NCrunch test name, so the runtime environment can look them
 * up after rediscovery; a repeated name overwrites the earlier case.
 */
using System.Collections.Generic;
using nCrunch.Common;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration;

public class XUnitRawTestCaseDiscoveredTestContainer : IXUnitDiscoveredTestContainer
{
    public Dictionary<TestName, ITestCase> DiscoveredTests { get; private set; }

    public XUnitRawTestCaseDiscoveredTestContainer()
    {
        DiscoveredTests = new Dictionary<TestName, ITestCase>();
    }

    public void StoreDiscoveredTest(ITestCase testCase, TestName testName)
    {
        this.DiscoveredTests[testName] = testCase;
    }
}
