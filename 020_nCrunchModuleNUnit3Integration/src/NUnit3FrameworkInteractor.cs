/*
 * Connects the test runner to NUnit for one test assembly. Construction loads the assemblies and
 * immediately asks NUnit to load tests, recording the test-case count and the exploration output.
 * ExploreTests runs the discovery listener over that loaded state. RunTests first compares the
 * count stamped during discovery with the current count and refuses to run if they differ;
 * otherwise it executes the requested tests under a monitor, using a filter of NUnit ids. The
 * second constructor can disable NUnit entirely for assemblies marked as non-test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestExecution.TimeoutEnforcement;

namespace nCrunch.Module.NUnit3.Integration
{
    public class NUnit3FrameworkInteractor
    {
        private readonly Assembly _nunitAssembly;
        private readonly Assembly _testAssembly;
        private readonly ClrAssembly _wrappedAssembly;
        private FrameworkController _frameworkController;
        private TestName.Factory _testNameFactory;
        /// <summary>
        /// When true, no controller is created and ExploreTests returns an empty result.
        /// </summary>
        private bool _nunitDisabled;
        private int? _testCaseCount;
        private string _explorationOutputXml;

        /// <summary>
        /// This path performs no non-test-assembly or version checks.
        /// </summary>
        public NUnit3FrameworkInteractor(TestEnvironmentConfig testEnvironmentConfig, DynamicProxy[] dynamicProxies)            
        {
            _testAssembly = ExecutionPlatform.LoadAssembly(testEnvironmentConfig.TestAssemblyFilePath);
            _wrappedAssembly = new ClrAssembly(_testAssembly);
            _testNameFactory = new TestName.Factory(testEnvironmentConfig.TestComponentUniqueName);
            _nunitAssembly = NCrunchAssembly.Load(new AssemblyName("nunit.framework"));

            prepareFramework(dynamicProxies);
        }
        
        public NUnit3FrameworkInteractor(ReflectedAssembly assembly, IList<FilePath> referencedAssemblyFilePaths, ComponentUniqueName testComponentUniqueName, DynamicProxy[] dynamicProxies)            
        {
            // Throws InvalidCastException for any ReflectedAssembly that is not a ClrAssembly.
            _wrappedAssembly = (ClrAssembly)assembly;
            _testAssembly = _wrappedAssembly.UnderlyingAssembly;

            // The attribute is matched by full type name, so it is found without binding to a
            // particular NUnit build.
            if (ExecutionPlatform.GetCustomAttributes(_testAssembly, false).Any(a => a.GetType().FullName == "NUnit.Framework.NonTestAssemblyAttribute"))
            {
                _nunitDisabled = true;
                return;
            }

            _nunitAssembly = NCrunchAssembly.Load(new AssemblyName("nunit.framework"));
            
            Version nunitVersion = _nunitAssembly.GetName().Version;

            // For example, 3.0.5700 is rejected (major 3, minor 0, build below 5767), while 3.2.0
            // passes because its minor is not 0.
            if (nunitVersion.Major < 4 && nunitVersion.Minor == 0 && nunitVersion.Build < 5767)
            {
                throw new UserException("NCrunch is incompatible with this version of NUnit3.  Please upgrade your NUnit.Framework.dll file to version 3.0.5767.14869 or above.");
            }

            var assemblyTitle = ExecutionPlatform.GetCustomAttributes(_nunitAssembly, false).OfType<AssemblyTitleAttribute>().FirstOrDefault();
            // Exact, case-sensitive comparison of the title string.
            if (assemblyTitle != null && assemblyTitle.Title.Equals("NUnit Framework (Unity)"))
            {
                throw new UserException("This version of NUnit.Framework is not supported by NCrunch.  Please use an official version of NUnit as obtained from Nuget or the NUnit website");
            }

            _testNameFactory = new TestName.Factory(testComponentUniqueName);
            prepareFramework(dynamicProxies);
        }        

        private void prepareFramework(DynamicProxy[] dynamicProxies)
        {
            Logger.LogLine("Loading tests into NUnit3");

            // A null or empty proxy array gives no proxy; more than one proxy makes
            // SingleOrDefault throw.
            _frameworkController = new FrameworkController(_nunitAssembly, _testAssembly, dynamicProxies?.SingleOrDefault());
            var loadingEventHandler = new NUnit3LoadingEventHandler();

            // Loading happens here, so _testCaseCount reflects NUnit's count at construction time.
            PerfTracker.TryTrackActivity("Invoke NUnit3 to load tests", () => _frameworkController.LoadTests(loadingEventHandler));

            _testCaseCount = loadingEventHandler.TestCaseCount;
            _explorationOutputXml = loadingEventHandler.ExplorationOutputXml;
        }

        public FrameworkTestSearchResult ExploreTests()
        {
            if (_nunitDisabled)
                return new FrameworkTestSearchResult();

            Logger.LogLine("Exploring tests using NUnit3");

            var discoveryHandler = new NUnit3DiscoveryListener(_testNameFactory, _testAssembly, _wrappedAssembly);
            PerfTracker.TryTrackActivity("Invoke NUnit3 to explore tests", () => _frameworkController.ExploreTests(discoveryHandler));
            return discoveryHandler.GetFrameworkTestSearchResult(_testCaseCount);
        }

        public void RunTests(TestEnvironmentConfig environmentConfig, TestTaskOutput output, TestExecutionMapSet testMapSet, TestExecutionParameters parameters, int defaultTimeout, IIpcMessageProcessor ipcMessageProcessor)
        {
            Logger.LogLine("Running tests using NUnit3");

            IAbortTimeoutEnforcementAction timeoutEnforcementAction = null;

            // Only the first test's metadata is consulted, so TestsToRun must be non-empty, and
            // int.Parse below throws if the stamped value is not numeric.
            string suiteTestCaseCount = parameters.TestsToRun[0].FrameworkMetadata.TryGet("NUnitSuiteTestCaseCount");

            // For example, if discovery stamped "12" and this load found 13, every test gets the
            // error, the assembly is re-explored to report its current names as inconsistent, and
            // nothing runs.
            if (suiteTestCaseCount != null && _testCaseCount.HasValue && int.Parse(suiteTestCaseCount) != _testCaseCount.Value)
            {
                output.WriteErrorToAllTests("NCrunch is unable to safely execute tests in this assembly because it contains unstable test generation.  A previous discovery run over this assembly returned " + suiteTestCaseCount + " test cases, but when preparing NUnit to execute tests, there are now " + _testCaseCount.Value + " test cases.  Usually this is caused by generating tests using TestCaseSource using random, inconsistent or otherwise unstable data.  The output from NUnit was as follows: \r\n\r\n" + _explorationOutputXml);
                
                var discoveryHandler = new NUnit3DiscoveryListener(_testNameFactory, _testAssembly, _wrappedAssembly);
                _frameworkController.ExploreTests(discoveryHandler);

                output.InconsistentTests = discoveryHandler.GetFrameworkTestSearchResult(_testCaseCount).FrameworkTests.Select(t => t.TestName.FullTestName).ToArray();
                return;
            }

            // Every test is given defaultTimeout, whatever its name.
            var monitor = new TestExecutionMonitor(environmentConfig, parameters.TestsToRun.ToList(), output, new TimeoutValueReflector(new ClrAssembly(_testAssembly)), timeoutEnforcementAction, ipcMessageProcessor, testName => defaultTimeout);
            var nameMap = new NUnit3TestMap(parameters.TestsToRun);

            monitor.PerformMonitoredTestExecution(() =>
                {                    
                    var listener = new NUnit3Listener(monitor, output, nameMap, testMapSet, parameters.ConsiderInconclusiveTestsAsPassing);
                    PerfTracker.TryTrackUnreliableActivity("Invoke NUnit3 to run tests", () => _frameworkController.RunTests(listener, createFilterXml(monitor.TestsToRun)));
                });
        }

        /// <summary>
        /// Ids are split on commas because merged duplicate tests hold several ids. For example,
        /// "0-1001,0-1002" and "0-1003" give
        /// &lt;filter&gt;&lt;or&gt;&lt;id&gt;0-1001&lt;/id&gt;&lt;id&gt;0-1002&lt;/id&gt;&lt;id&gt;0-1003&lt;/id&gt;&lt;/or&gt;&lt;/filter&gt;.
        /// </summary>
        private string createFilterXml(IList<PendingTest> testsToRun)
        {
            StringBuilder result = new StringBuilder("<filter><or>");

            foreach (var test in testsToRun)
            {
                foreach (var testId in test.FrameworkMetadata["NUnitId"].Split(','))
                {
                    result.Append("<id>" + testId + "</id>");
                }
            }

            result.Append("</or></filter>");

            return result.ToString();
        }
    }
}
