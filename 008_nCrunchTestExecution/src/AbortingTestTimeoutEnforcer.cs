/*
 * Ends a timed-out test by logging the managed ID of the thread running it, then aborting that
 * thread directly.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;
using System.Threading;

namespace nCrunch.TestExecution
{
    public class AbortingTestTimeoutEnforcer : ITestTimeoutEnforcer
    {
        public void EnforceTimeout(Thread testExecutionThread, ExecutingTest test, TestTaskOutput output, TestExecutionMonitor executionMonitor)
        {
            ServiceLocator.Get<ILogger>().LogLine("!!! Test timeout terminating thread!!! Thread ID: " + testExecutionThread.ManagedThreadId);
            testExecutionThread.Abort();
        }

        public bool CheckWaitForAbort()
        {
            // Answers false in every case.
            return false;
        }
    }
}
