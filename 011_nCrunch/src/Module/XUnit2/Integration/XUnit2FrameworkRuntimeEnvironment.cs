/*
 * Runs a chosen set of xUnit v2 tests inside a monitored execution. Initialisation stores the
 * config and loads the test assembly into a static field, so it must come before RunTests.
 * RunTests resolves the xUnit runtime and maps each pending test to an xUnit test case, first from
 * the static previously-discovered cache and then by rediscovering only the fixtures still
 * missing. It then passes those cases to xUnit with an XUnitListener as the sink.
 * XUnitTestNameRepository links each case back to the caller's test name so results can be
 * reported under it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.Containers;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestExecution.TimeoutEnforcement;
using Xunit;
using Xunit.Abstractions;
using nCrunch.TestExecution.Frameworks.XUnit2;

namespace nCrunch.Module.XUnit2.Integration
{
    public class XUnit2FrameworkRuntimeEnvironment : ITestFrameworkRuntimeEnvironment
    {
        TestEnvironmentConfig _testEnvironmentConfig;
        /// <summary>
        /// Static, so every instance shares it and a later initialisation replaces the assembly for
        /// all of them.
        /// </summary>
        static Assembly _assembly;

        public void InitialiseFrameworkRuntimeEnvironment(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
        {
            _testEnvironmentConfig = testEnvironmentConfig;

            _assembly = ExecutionPlatform.LoadAssembly(testEnvironmentConfig.TestAssemblyFilePath);
        }

        public void RunTests(
            TestTaskOutput output,
            TestExecutionMapSet testMapSet,
            TestExecutionParameters parameters,
            IIpcMessageProcessor ipcMessageProcessor)
        {
            var testCases = new List<ITestCase>();

            // The timeout callback ignores the test id and returns the configured default for
            // every test.
            var monitor = new TestExecutionMonitor(_testEnvironmentConfig, parameters.TestsToRun.ToList(), output, new TimeoutValueReflector(new ClrAssembly(_assembly)), null, ipcMessageProcessor, testId => _testEnvironmentConfig.DefaultTimeout);
            var xunitFramework = XUnitTestFrameworkContainer.GetDynamicFramework(_testEnvironmentConfig.TestAssemblyFilePath, _testEnvironmentConfig.RuntimeWorkspacePath);

            var discoveryMessageSink = new XUnitDiscoveryMessageSink(new TestName.Factory(_testEnvironmentConfig.TestComponentUniqueName), xunitFramework);
            // The shared wrapper points at the discovery sink until the monitored lambda swaps in
            // the listener.
            XUnitTestFrameworkContainer.MessageSink.MessageSink = discoveryMessageSink;
            var testNameRepository = new XUnitTestNameRepository(parameters.TestsToRun);

            monitor.PerformMonitoredTestExecution(() =>
            {
                var listener = new XUnitListener(monitor, output, testMapSet, testNameRepository, parameters.ConsiderInconclusiveTestsAsPassing);

                XUnitTestFrameworkContainer.MessageSink.MessageSink = listener;

                // Runs after the listener is installed; Find passes discoveryMessageSink directly
                // rather than the shared wrapper, so the swap does not divert discovery messages.
                PerfTracker.TryTrackActivity("Identify test cases to run", () => identifyTestCasesToRun(monitor.TestsToRun, xunitFramework, discoveryMessageSink, testCases, testNameRepository));
                PerfTracker.TryTrackUnreliableActivity("Invoke Xunit", () =>
                {
                    xunitFramework.RunTests(testCases, listener, new XUnitTestFrameworkOptions());
                    // Returns only after the listener has seen xUnit finish, so the monitored
                    // block does not end while results are still arriving.
                    listener.WaitUntilComplete();
                });
            });
        }

        /// <summary>
        /// Clears testCases and refills it in two passes, registering each found case's name. Pass
        /// one takes cached cases; pass two calls Find once per remaining fixture and picks matches
        /// from a fresh raw container. Tests found in neither pass are left out without notice.
        /// Example: three pending tests in fixture A, one of them cached, give one cached case and
        /// then one Find on A for the other two.
        /// </summary>
        private void identifyTestCasesToRun(IList<PendingTest> testsToRun, Xunit2 xunitFramework, XUnitDiscoveryMessageSink discoveryMessageSink, List<ITestCase> testCases, XUnitTestNameRepository testNameRepository)
        {
            testCases.Clear();
            // A copy, so removing located tests leaves the caller's list intact; the loop iterates
            // a ToArray snapshot because it removes from this list.
            var unlocatedTests = testsToRun.ToList();

            foreach (var test in unlocatedTests.ToArray())
            {
                var testCase = PreviouslyDiscoveredTestContainer.PreviouslyDiscoveredTestCases.TryGet(getComparableTestName(discoveryMessageSink, test));
                if (testCase == null)
                    continue;
                
                testCases.Add(testCase);
                testNameRepository.AddTestName(testCase, test.TestName);
                unlocatedTests.Remove(test);
            }

            // Catches every case reported by the fixture-filtered Find, keyed by name;
            // discoverTest also adds new cases to the static cache.
            var messageSink = new XUnitRawTestCaseDiscoveredTestContainer();
            discoveryMessageSink.Container = messageSink;

            foreach (var fixtureGroup in unlocatedTests.GroupBy(t => t.TestName.TestFixtureName))
            {
                // Filters discovery to the fixture's name with parameters, and waits so the
                // container is complete before lookups.
                xunitFramework.Find(fixtureGroup.Key.FixtureNameWithParameters, false, discoveryMessageSink, new XUnitTestFrameworkOptions());
                discoveryMessageSink.WaitUntilComplete();

                foreach (var test in fixtureGroup)
                {
                    var comparableName = getComparableTestName(discoveryMessageSink, test);
                    var testCase = messageSink.DiscoveredTests.TryGet(comparableName);

                    if (testCase == null)
                        continue;

                    testCases.Add(testCase);
                    testNameRepository.AddTestName(testCase, test.TestName);
                }
            }
        }

        /// <summary>
        /// Rebuilds the name with the discovery sink's factory so it compares equal to the keys
        /// that factory created during discovery.
        /// </summary>
        private TestName getComparableTestName(XUnitDiscoveryMessageSink discoveryMessageSink, PendingTest test)
        {
            return discoveryMessageSink.TestNameFactory.CreateTestName(test.TestName.FixtureNameWithParameters, test.TestName.TestNameWithParameters);
        }

        /// <summary>
        /// Asks for no particular thread apartment state.
        /// </summary>
        public ApartmentState GetDefaultApartmentState()
        {
            return ApartmentState.Default;
        }
    }
}
