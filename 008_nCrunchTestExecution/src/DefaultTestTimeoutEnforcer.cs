/*
 * Enforces a test timeout by logging the test thread's managed ID and then aborting that thread
 * directly, so the test stops at once.
 */
using System.Threading;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;
using nCrunch.TestExecution.Core.Monitoring;
using nCrunch.TestExecution.Monitoring;
using nCrunch.TestRuntime;

namespace nCrunch.TestExecution
{
    public class DefaultTestTimeoutEnforcer : ITestTimeoutEnforcer
    {
        public DefaultTestTimeoutEnforcer(IIpcMessageProcessor ipcMessageProcessor)
        {
        }

        public void EnforceTimeout(Thread testExecutionThread, ExecutingTest test, TestTaskOutput output,
            TestExecutionMonitor executionMonitor)
        {
            nCrunch.Common.ServiceLocator.Get<ILogger>().LogLine("Enforcing number of active worker threads" + testExecutionThread.ManagedThreadId);

            // Thread.Abort raises a ThreadAbortException inside the test thread, which ends the
            // running test.
            testExecutionThread.Abort();
        }

        public bool CheckWaitForAbort()
        {
            // Returning false means no wait for the abort to finish is requested.
            return false;
        }
    }
}
