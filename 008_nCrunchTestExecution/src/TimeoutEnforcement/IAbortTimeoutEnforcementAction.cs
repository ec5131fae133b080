/*
 * Contract for acting on a timed-out test's execution thread, with a flag saying whether callers
 * should wait for the abort.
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
