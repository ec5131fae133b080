/*
 * Turns each xUnit test case reported during discovery into a TestName and stores it in the
 * current Container. The name is the method name plus, when arguments exist, a parenthesised
 * argument list formatted under US culture; the class name comes from the test class. Non-skipped
 * cases go through the static previously-discovered cache, so a name keeps the first case object
 * seen for it. Skipped cases are only logged. A storage error becomes a Warnings entry that
 * callers check afterwards. Container must be set before discovery messages arrive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.Logging;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration
{
    public partial class XUnitDiscoveryMessageSink : XUnitMessageSink
    {
        private TestName.Factory _testNameFactory;
        private ITestFrameworkDiscoverer _discoverer;

        public XUnitDiscoveryMessageSink(TestName.Factory testNameFactory, ITestFrameworkDiscoverer discoverer)
        {
            _discoverer = discoverer;
            _testNameFactory = testNameFactory;
            Warnings = new List<string>();
        }

        public TestName.Factory TestNameFactory
        {
            get { return _testNameFactory; }
        }

        public IXUnitDiscoveredTestContainer Container { get; set; }
        public IList<string> Warnings { get; private set; }

        string getNameFromArgument(object argument)
        {
            if (argument == null)
                return "(null)";

            if (!(argument is string) && argument is IEnumerable)
                return "[" + ((IEnumerable)argument).Cast<object>().Select(getNameFromArgument).JoinAsStrings(", ") + "]";

            return "\"" + argument.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        void discoverTest(ITestCase testCase)
        {
            var method = testCase.TestMethod.Method;
            var name = method.Name;

            var arguments = testCase.TestMethodArguments;

            if (arguments != null && arguments.Length > 0)
            {
                // US culture keeps number and date text the same on every machine, so names match
                // between discovery and execution.
                CultureUtils.ExecuteWithUSCulture(() =>name += "(" + (arguments).Select(getNameFromArgument).JoinAsStrings(", ") + ")");
            }

            var type = testCase.TestMethod.TestClass.Class;
            var testName = _testNameFactory.CreateTestName(type.Name, name);
            LoggingHelper.LogDetailedLine("Discovered XUnit test: " + testName);

            try
            {
                // A case with a skip reason is neither cached nor stored, so it is never offered
                // for execution.
                if (testCase.SkipReason == null)
                {
                    var previousTestCase = PreviouslyDiscoveredTestContainer.PreviouslyDiscoveredTestCases.TryGet(testName);
                    if (previousTestCase != null)
                    {
                        Container.StoreDiscoveredTest(previousTestCase, testName);
                    }
                    else
                    {
                        PreviouslyDiscoveredTestContainer.PreviouslyDiscoveredTestCases[testName] = testCase;
                        Container.StoreDiscoveredTest(testCase, testName);
                    }
                }
                else
                {
                    LoggingHelper.LogDetailedLine("Test skipped for reason: " + testCase.SkipReason);
                }
            }
            catch (Exception eX)
            {
                // The full exception text goes into the warning, which XUnit2DiscoveryEnvironment
                // treats as critical.
                Warnings.Add("Error while discovering test '" + testName + "':" + eX);
            }
        }
    }
}
