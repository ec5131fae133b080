/*
 * Runs requested tests in the test process under xUnit v2, inside NCrunch's execution monitor.
 * InitialiseFrameworkRuntimeEnvironment must run first: it stores the config and loads the test
 * assembly, which RunTests wraps for timeout lookup. RunTests maps each pending test to an xUnit
 * test case, either from the static previously-discovered map or by rediscovering its fixture. It
 * then hands those cases to xUnit with a listener that reports results. The shared
 * XUnitTestFrameworkContainer sink points at the discovery sink first and at the listener once the
 * monitored run starts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Ipc;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Frameworks.XUnit2;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestExecution.TimeoutEnforcement;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using ApartmentState = nCrunch.TestExecution.ApartmentState;

namespace nCrunch.Module.XUnit2.Integration;

public class XUnit2FrameworkRuntimeEnvironment : ITestFrameworkRuntimeEnvironment
{
    private TestEnvironmentConfig _testEnvironmentConfig;
    /// <summary>
    /// Static, so every instance sees the assembly from the most recent initialisation.
    /// </summary>
    private static System.Reflection.Assembly _assembly;

    public void InitialiseFrameworkRuntimeEnvironment(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
    {
        _testEnvironmentConfig = testEnvironmentConfig;
        _assembly = ExecutionPlatform.LoadAssembly(testEnvironmentConfig.TestAssemblyFilePath);
    }

    public void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters, IIpcMessageProcessor ipcMessageProcessor)
    {
        var testCases = new List<ITestCase>();

        // The final argument returns the config's default timeout for any test it is asked about.
        var monitor = new TestExecutionMonitor(
            _testEnvironmentConfig,
            parameters.TestsToRun.ToList(),
            output,
            new TimeoutValueReflector(new ClrAssembly(_assembly)),
            null,
            ipcMessageProcessor,
            _ => _testEnvironmentConfig.DefaultTimeout);

        var xunitFramework = XUnitTestFrameworkContainer.GetDynamicFramework(_testEnvironmentConfig.TestAssemblyFilePath, _testEnvironmentConfig.RuntimeWorkspacePath);
        var discoveryMessageSink = new XUnitDiscoveryMessageSink(new TestName.Factory(_testEnvironmentConfig.TestComponentUniqueName), xunitFramework);
        XUnitTestFrameworkContainer.MessageSink.MessageSink = discoveryMessageSink;

        var testNameRepository = new XUnitTestNameRepository(parameters.TestsToRun);

        monitor.PerformMonitoredTestExecution(() =>
        {
            var listener = new XUnitListener(monitor, output, testMapSet, testNameRepository, parameters.ConsiderInconclusiveTestsAsPassing);
            // From here on, the shared sink delivers execution messages to the listener, which is
            // given the repository that maps cases back to NCrunch names.
            XUnitTestFrameworkContainer.MessageSink.MessageSink = listener;

            PerfTracker.TryTrackActivity("Identify test cases to run", () => identifyTestCasesToRun(monitor.TestsToRun, xunitFramework, discoveryMessageSink, testCases, testNameRepository));
                
            PerfTracker.TryTrackUnreliableActivity("Invoke Xunit", () =>
            {
                xunitFramework.RunTests(testCases, listener, new XUnitTestFrameworkOptions());
                // Blocks until the listener reports completion, so results are recorded before the
                // monitored run ends.
                listener.WaitUntilComplete();
            });
        });
    }

    /// <summary>
    /// Fills testCases in place and records each case's NCrunch name. Example: A.x and A.y are
    /// pending and only A.x is in the static map; A.x is taken from the map, then fixture A is
    /// rediscovered once to find A.y. Tests found neither way are skipped without error.
    /// </summary>
    private void identifyTestCasesToRun(IList<PendingTest> testsToRun, Xunit2 xunitFramework, XUnitDiscoveryMessageSink discoveryMessageSink, List<ITestCase> testCases, XUnitTestNameRepository testNameRepository)
    {
        testCases.Clear();

        var remainingTestsToFind = testsToRun.ToList();

        // Iterates a copy because matched tests are removed from remainingTestsToFind inside the
        // loop.
        foreach (var pendingTest in remainingTestsToFind.ToArray())
        {
            var previouslyDiscoveredTest = PreviouslyDiscoveredTestContainer.PreviouslyDiscoveredTestCases.TryGet(getComparableTestName(discoveryMessageSink, pendingTest));

            if (previouslyDiscoveredTest != null)
            {
                testCases.Add(previouslyDiscoveredTest);
                testNameRepository.AddTestName(previouslyDiscoveredTest, pendingTest.TestName);
                remainingTestsToFind.Remove(pendingTest);
            }
        }

        // Grouping by fixture means one Find call per fixture instead of one per test.
        var fixturesInTestsToRun = remainingTestsToFind.GroupBy(t => t.TestName.TestFixtureName);

        var discoveryContainer = new XUnitRawTestCaseDiscoveredTestContainer();
        // Switching the container makes rediscovered cases land in a name-keyed dictionary instead
        // of being converted into framework tests.
        discoveryMessageSink.Container = discoveryContainer;

        foreach (var fixture in fixturesInTestsToRun)
        {
            // The discovery sink is passed directly because the shared sink now forwards to the
            // listener.
            xunitFramework.Find(fixture.Key.FixtureNameWithParameters, false, discoveryMessageSink, new XUnitTestFrameworkOptions());
            discoveryMessageSink.WaitUntilComplete();

            foreach (var pendingTest in fixture)
            {
                var testNameInSearchableFormat = getComparableTestName(discoveryMessageSink, pendingTest);
                var testCase = discoveryContainer.DiscoveredTests.TryGet(testNameInSearchableFormat);
                if (testCase == null)
                    continue;

                testCases.Add(testCase);
                testNameRepository.AddTestName(testCase, pendingTest.TestName);
            }
        }
    }

    /// <summary>
    /// Rebuilds the name through the sink's factory so it equals the keys built for this component
    /// during discovery.
    /// </summary>
    private TestName getComparableTestName(XUnitDiscoveryMessageSink discoveryMessageSink, PendingTest test)
    {
        return discoveryMessageSink.TestNameFactory.CreateTestName(test.TestName.FixtureNameWithParameters, test.TestName.TestNameWithParameters);
    }

    public ApartmentState GetDefaultApartmentState()
    {
        return ApartmentState.MTA;
    }
}
