/*
 * Holds one static, process-wide map from TestName to xUnit test case, which the runtime
 * environment checks before rediscovering a test.
 */
using System.Collections.Generic;
using nCrunch.Common;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration;

public class PreviouslyDiscoveredTestContainer
{
    public static Dictionary<TestName, ITestCase> PreviouslyDiscoveredTestCases = new Dictionary<TestName, ITestCase>();
}
