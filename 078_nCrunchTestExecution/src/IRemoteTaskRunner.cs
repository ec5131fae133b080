/*
 * Declares the remote runner's three operations: preparing the environment for a framework with
 * dynamic proxies, running tests through a referenced framework runtime environment, and analysing
 * an assembly with the applicable framework discoverers, a perf tracker, a log id and the CPU
 * cores allowed.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution.Reflection;
using System.Collections.Generic;

namespace nCrunch.TestExecution
{
    public interface IRemoteTaskRunner
    {
        void InitialiseEnvironmentForFramework(TestEnvironmentConfig environmentConfig, List<DynamicProxy> dynamicProxies);
        TestTaskOutput RunTests(TestFrameworkRuntimeEnvironmentReference executorReference, TestExecutionParameters parameters);
        AnalysisOutput AnalyseAssembly(DescribedTestFrameworkDiscoverer[] applicableFrameworks, ComponentUniqueName testComponentUniqueName, PerfTracker perfTracker, TaskLogId taskLogId, int[] allowedCpuCores);
    }
}
