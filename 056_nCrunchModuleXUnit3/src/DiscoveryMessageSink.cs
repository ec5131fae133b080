/*
 * Collects xUnit v3 discovery messages into NCrunch test definitions. The runner is given a
 * dynamic proxy of this sink, not the sink itself. Each incoming message is classified by
 * interface name. Discovered cases are converted and stored in the test container, and the
 * discovery-complete message signals a wait handle. Callers block on WaitUntilDiscoveryComplete
 * and then read GetDiscoveryResult, so the container is full before it is copied.
 */
using System;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestRuntime;
using TestFrameworkOptions = nCrunch.Module.XUnit3.ReflectionWrapper.TestFrameworkOptions;
using TestCaseDiscovered = nCrunch.Module.XUnit3.ReflectionWrapper.TestCaseDiscovered;
using TypeToInterfaceMap = nCrunch.Module.XUnit3.ReflectionWrapper.TypeToInterfaceMap;
using DiscoveryComplete = nCrunch.Module.XUnit3.ReflectionWrapper.DiscoveryComplete;
using DynamicProxy = nCrunch.TestExecution.Reflection.DynamicProxy;

namespace nCrunch.Module.XUnit3
{
    public class DiscoveryMessageSink : XunitMessageSink
    {
        public DiscoveryMessageSink(DynamicProxy proxyMessageSink, Common.TestName.Factory testNameFactory, ReflectedAssembly assembly)
        {
            _testNameFactory = testNameFactory;
            _testContainer = new XUnit3NCrunchDiscoveredTestContainer((ClrAssembly)assembly);
            // The proxy forwards the runner's calls back to this instance, which is why Proxy
            // rather than the sink is handed to the runner.
            Proxy = proxyMessageSink.CreateProxyInstance(this);
        }

        public object Proxy { get; }

        public override bool OnMessage(object message)
        {
            try
            {
                CpuAffinityController.Instance.EnsureSatelliteThreadCpuAffinityIsAssigned();

                LoggingHelper.LogDetailedLine($"Received Xunit message: {message}");

                // Messages arrive as plain objects from the xUnit assemblies, so they are
                // classified by the full name of an interface their type implements rather than by
                // a compile-time cast.
                if (TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(), TestCaseDiscovered.Type.FullName))
                {
                    discoverTest(new TestCaseDiscovered(message));
                }
                else if (TypeToInterfaceMap.CheckTypeImplementsInterface(message.GetType(), DiscoveryComplete.TypeName))
                {
                    _discoveryCompleteWaitHandle.Set();
                }

                return true; // Continue
            }
            catch (System.Exception ex)
            {
                // An exception here, including one thrown by a wrapper constructor, is logged and
                // ends discovery by returning false.
                Logger.LogLine(LogVerbosity.Default, "Error while processing xunit message: " + ex);
                return false; // Abort
            }
        }

        public TestExecution.Frameworks.FrameworkTestSearchResult GetDiscoveryResult()
        {
            // Copies whatever the container holds at call time; call it after
            // WaitUntilDiscoveryComplete so every stored case is included.
            var result = new TestExecution.Frameworks.FrameworkTestSearchResult();
            foreach (var t in _testContainer.DiscoveredTests)
                result.FrameworkTests.Add(t);
            return result;
        }

        private void discoverTest(TestCaseDiscovered testCase)
        {
            // Strips the class-name prefix plus one separator character: class 'Ns.C' with display
            // name 'Ns.C.M(x: 1)' gives 'M(x: 1)'.
            var trimmedDisplayName = testCase.TestCaseDisplayName.StartsWith(testCase.TestClassName)
                ? testCase.TestCaseDisplayName.Substring(testCase.TestClassName.Length + 1)
                : testCase.TestCaseDisplayName;

            var testName = _testNameFactory.CreateTestName(testCase.TestClassName, trimmedDisplayName);
            LoggingHelper.LogDetailedLine($"Discovered XUnit test: {testName} with ID {testCase.UniqueID}");
            try
            {
                // Cases with a skip reason are only logged, so they never reach the container or
                // the discovery result.
                if (testCase.SkipReason == null)
                {
                    _testContainer.StoreDiscoveredTest(testCase, testName);
                }
                else
                {
                    LoggingHelper.LogDetailedLine("Test skipped for reason: " + testCase.SkipReason);
                }
            }
            catch (System.Exception ex)
            {
                // A failure while storing one case, such as a missing metadata token, is logged
                // and swallowed, so discovery of the remaining cases continues.
                LoggingHelper.LogDetailedLine($"Error while discovering test '{testName}':" + ex);
            }
        }

        /// <summary>
        /// Blocks until the discovery-complete message arrives; the manual-reset event stays
        /// signalled, so later calls return immediately.
        /// </summary>
        public void WaitUntilDiscoveryComplete() => 
            _discoveryCompleteWaitHandle.WaitOne();

        private XUnit3NCrunchDiscoveredTestContainer _testContainer;
        private Common.TestName.Factory _testNameFactory;
        private ManualResetEvent _discoveryCompleteWaitHandle = new ManualResetEvent(false);
    }
}
