/*
 * Runs a selected set of xUnit v3 tests in-process. InitialiseFrameworkRuntimeEnvironment must be
 * called first, because it loads the test assembly and stores the message sink proxy that RunTests
 * uses. RunTests then builds the xUnit project, front controller, message sink and run settings,
 * and performs the run inside the execution monitor.
 */
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Module.XUnit3.ReflectionWrapper;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestExecution.TimeoutEnforcement;
using System;
using System.Threading;
using System.Collections.ObjectModel;
using ApartmentState = nCrunch.TestExecution.ApartmentState;

namespace nCrunch.Module.XUnit3;

public class XUnit3FrameworkRuntimeEnvironment : ITestFrameworkRuntimeEnvironment
{
    private TestEnvironmentConfig _testEnvironmentConfig;
    /// <summary>
    /// The test assembly loaded by this instance's initialisation.
    /// </summary>
    private System.Reflection.Assembly _assembly;
    private DynamicProxy _messageSinkProxy;

    public void InitialiseFrameworkRuntimeEnvironment(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)
    {
        _testEnvironmentConfig = testEnvironmentConfig;
        _assembly = ExecutionPlatform.LoadAssembly(testEnvironmentConfig.TestAssemblyFilePath);
        // Single throws unless exactly one proxy is supplied; XUnit3TestFramework requests exactly
        // one.
        _messageSinkProxy = dynamicProxies.Single();
    }

    public void RunTests(TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters, IIpcMessageProcessor ipcMessageProcessor)
    {
        // Called before any wrapper is used, since the wrappers resolve their xUnit types through
        // Xunit3Assemblies.
        Xunit3Assemblies.PrepareEnvironment(_testEnvironmentConfig.OriginalReferencedAssemblies);

        // Every test gets the configured default timeout, whatever its ID.
        var monitor = new TestExecutionMonitor(_testEnvironmentConfig, parameters.TestsToRun.ToList(), output,
            new TimeoutValueReflector(new ClrAssembly(_assembly)), abortTimeoutEnforcementAction: null, ipcMessageProcessor, testId => _testEnvironmentConfig.DefaultTimeout);

        var testNameRepository = new XUnit3TestNameRepository(monitor.TestsToRun);

        var project = new XunitProject();

        // The metadata passes xUnit version 3 and a fixed target framework string.
        var testAssembly = new XunitProjectAssembly(project, _assembly.GetLocationOnDisk().AbsolutePath, new AssemblyMetadata(3, ".NETFramework,Version=v4.7.2"));
        project.Add(testAssembly);

        var frontController = Xunit3.ForDiscoveryAndExecution(testAssembly, InProcessTestProcessLauncher.Instance);

        var messageSink = new ExecutionMessageSink(_messageSinkProxy, monitor, testMapSet, output, testNameRepository, parameters.ConsiderInconclusiveTestsAsPassing);

        var configuration = new TestAssemblyConfiguration();
        // Messages are reported synchronously, test collections are not run in parallel, and
        // explicit tests are switched on.
        configuration.SynchronousMessageReporting = true;
        configuration.ParallelizeTestCollections = false;
        configuration.ExplicitOption = ExplicitOption.On;
        // Each pending test contributes the serialized xUnit test case stored under its
        // "XUnit3Test" framework metadata key.
        var serializedTestCases = new ReadOnlyCollection<string>(monitor.TestsToRun.Select(t => t.FrameworkMetadata["XUnit3Test"]).ToArray());
        var settings = new FrontControllerRunSettings(TestFrameworkOptions.ForExecution(configuration), serializedTestCases);
        monitor.PerformMonitoredTestExecution(() =>
        {
            PerfTracker.TryTrackUnreliableActivity("Invoke Xunit", () =>
            {
                frontController.Run(messageSink.Proxy, settings);
                // Waiting after Run keeps result messages that are still arriving inside the
                // monitored execution.
                messageSink.WaitUntilExecutionComplete();
            });
        });
    }

    public ApartmentState GetDefaultApartmentState() => ApartmentState.MTA;
}
