using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestRuntime;

namespace nCrunch.TestExecution
{
    /// <summary>
    /// IPC proxy to the remote task runner.
    /// </summary>
    public class RemoteTaskRunnerProxy : RemoteTaskRunner, ICompositionProxyCommunicator
    {
        /// <summary>
        /// See description for method nCrunch.TestExecution.RemoteTaskRunnerProxy.AnalyseAssembly(nCrunch.TestExecution.DescribedTestFrameworkDiscoverer[],nCrunch.Common.ComponentUniqueName,nCrunch.Common.PerformanceTracking.PerfTracker,nCrunch.Common.Logging.TaskLogId,System.Int32[])
        /// </summary>
        public override AnalysisOutput AnalyseAssembly(DescribedTestFrameworkDiscoverer[] applicableFrameworks, ComponentUniqueName testComponentUniqueName, PerfTracker perfTracker, TaskLogId taskLogId, int[] allowedCpuCores)
        {
            // The name string must match the overridden member's name, and the argument array must
            // keep the parameter order, because the communicator identifies the remote call by
            // them alone; the result is cast back, so a mismatched return type throws
            // InvalidCastException here.
            return (AnalysisOutput)RemoteProxyCommunicator.Invoke("AnalyseAssembly", new object[] { applicableFrameworks, testComponentUniqueName, perfTracker, taskLogId, allowedCpuCores });
        }

        /// <summary>
        /// See description for method nCrunch.TestExecution.RemoteTaskRunnerProxy.InitialiseEnvironmentForFramework(nCrunch.TestExecution.TestEnvironmentConfig,System.Collections.Generic.List<nCrunch.TestExecution.Reflection.DynamicProxy>)
        /// </summary>
        public override void InitialiseEnvironmentForFramework(TestEnvironmentConfig environmentConfig, List<DynamicProxy> dynamicProxies)
        {
            // Each call dereferences RemoteProxyCommunicator, so it must have been assigned by the
            // hosting infrastructure before any member of this proxy is used, or a
            // NullReferenceException results.
            RemoteProxyCommunicator.Invoke("InitialiseEnvironmentForFramework", new object[] { environmentConfig, dynamicProxies });
        }

        /// <summary>
        /// See description for property nCrunch.Common.Ipc.ICouldBeIpcMessageProcessor.IpcMessageProcessor
        /// </summary>
        public override IIpcMessageProcessor IpcMessageProcessor
        {
            // Property accessors are forwarded under their compiler-generated names, get_ and set_
            // followed by the property name, with a null argument array for the getter.
            get { return (IIpcMessageProcessor)RemoteProxyCommunicator.Invoke("get_IpcMessageProcessor", null); }
            // The setter passes the processor itself as the single argument; nothing is stored
            // locally, so every read goes back across the process boundary.
            set { RemoteProxyCommunicator.Invoke("set_IpcMessageProcessor", new object[] { value }); }
        }

        /// <summary>
        /// See description for method nCrunch.TestExecution.RemoteTaskRunnerProxy.RunTests(nCrunch.TestExecution.TestFrameworkRuntimeEnvironmentReference,nCrunch.TestExecution.TestExecutionParameters)
        /// </summary>
        public override TestTaskOutput RunTests(TestFrameworkRuntimeEnvironmentReference executorReference, TestExecutionParameters parameters)
        {
            // The same executor reference and parameters reach the remote runner unchanged, in
            // this order, and the remote TestTaskOutput is returned as this call's result.
            return (TestTaskOutput)RemoteProxyCommunicator.Invoke("RunTests", new object[] { executorReference, parameters });
        }

        /// <summary>
        /// Get or set the available remote proxy communicator, provided by the composition environment. This property is
        /// initialised by the hosting composition infrastructure.
        /// </summary>
        public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }
    }
}
