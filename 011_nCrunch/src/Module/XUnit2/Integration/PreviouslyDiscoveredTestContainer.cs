/*
 * Holds one static, process-wide dictionary from test name to the first xUnit test case discovered
 * under it.
 */
using System.Collections.Generic;
using Xunit.Abstractions;
using nCrunch.Common;

namespace nCrunch.Module.XUnit2.Integration
{
    public class PreviouslyDiscoveredTestContainer
    {
        public static Dictionary<TestName, ITestCase> PreviouslyDiscoveredTestCases = new Dictionary<TestName, ITestCase>();
    }
}
