/*
 * Collects discovered xUnit test cases by name in a plain dictionary; storing a repeated name
 * overwrites the earlier case.
 */
using System.Collections.Generic;
using Xunit.Abstractions;
using nCrunch.Common;

namespace nCrunch.Module.XUnit2.Integration
{
    public class XUnitRawTestCaseDiscoveredTestContainer : IXUnitDiscoveredTestContainer
    {
        public XUnitRawTestCaseDiscoveredTestContainer()
        {
            DiscoveredTests = new Dictionary<TestName, ITestCase>();
        }

        public void StoreDiscoveredTest(ITestCase testCase, TestName testName)
        {
            DiscoveredTests[testName] = testCase;
        }

        public Dictionary<TestName, ITestCase> DiscoveredTests { get; private set; }
    }
}
