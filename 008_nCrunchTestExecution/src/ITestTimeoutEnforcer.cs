/*
 * Declares a contract: one method takes a test's execution thread, output and monitor; another
 * returns a bool.
 */
using System.Threading;

namespace nCrunch.TestExecution
{
    public interface ITestTimeoutEnforcer
    {
        void EnforceTimeout(Thread testExecutionThread, ExecutingTest test, TestTaskOutput output, TestExecutionMonitor executionMonitor);
		bool CheckWaitForAbort();
    }
}
