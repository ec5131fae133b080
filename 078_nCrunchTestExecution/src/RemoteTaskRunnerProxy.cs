/*
 * Stands in for RemoteTaskRunner on the calling side. Each overridden member forwards its
 * arguments to RemoteProxyCommunicator.Invoke under the member's name and casts the returned
 * object to the expected type. The overrides never call the base implementations, so
 * RemoteProxyCommunicator must be set before any call.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;
using System.Collections.Generic;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Serialization;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    public class RemoteTaskRunnerProxy : RemoteTaskRunner, ICompositionProxyCommunicator
    {
        public override AnalysisOutput AnalyseAssembly(DescribedTestFrameworkDiscoverer[] applicableFrameworks, ComponentUniqueName testComponentUniqueName, PerfTracker perfTracker, TaskLogId taskLogId, int[] allowedCpuCores)
        {
            return (AnalysisOutput) RemoteProxyCommunicator.Invoke("AnalyseAssembly", applicableFrameworks, testComponentUniqueName, perfTracker, taskLogId, allowedCpuCores);
        }

        public override void InitialiseEnvironmentForFramework(TestEnvironmentConfig environmentConfig, List<DynamicProxy> dynamicProxies)
        {
            RemoteProxyCommunicator.Invoke("InitialiseEnvironmentForFramework", environmentConfig, dynamicProxies);
        }

        public override IIpcMessageProcessor IpcMessageProcessor
        {
            // Property accessors are forwarded under get_ and set_ method names, and the getter
            // passes null as its arguments.
            get { return (IIpcMessageProcessor)RemoteProxyCommunicator.Invoke("get_IpcMessageProcessor", null); }
            set { RemoteProxyCommunicator.Invoke("set_IpcMessageProcessor", value); }
        }

        public override TestTaskOutput RunTests(TestFrameworkRuntimeEnvironmentReference executorReference, TestExecutionParameters parameters)
        {
            return ((TestTaskOutput)RemoteProxyCommunicator.Invoke("RunTests", executorReference, parameters));
        }

        public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }
    }
}
