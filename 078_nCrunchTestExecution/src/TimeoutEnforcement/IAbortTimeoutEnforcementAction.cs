/*
 * Declares the action taken when a test overruns: enforcing the timeout on the test's execution
 * thread, and reporting whether the caller should wait for the abort.
 */
using System.Threading;

namespace nCrunch.TestExecution.TimeoutEnforcement
{
    public interface IAbortTimeoutEnforcementAction
    {
        void EnforceTimeout(Thread testExecutionThread, ExecutingTest test, TestExecutionMonitor monitor);
        bool ShouldWaitForAbort();
    }
}
