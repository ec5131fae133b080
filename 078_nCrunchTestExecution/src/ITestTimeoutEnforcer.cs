/*
 * Contract for ending an overrunning test and saying whether callers should wait for abort.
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
