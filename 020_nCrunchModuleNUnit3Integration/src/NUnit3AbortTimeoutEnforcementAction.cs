/*
 * Enforces NUnit test timeouts by aborting threads. When a fixture-level test times out, it
 * silences the listener, raises a one-shot flag, and aborts both the executing thread and the
 * thread that constructed this object. When a single test times out, only the executing thread is
 * aborted. ShouldWaitForAbort reports the flag once and clears it. The object must be constructed
 * on the thread that drives NUnit, and Listener must be set before any fixture-level timeout.
 */
using nCrunch.Common.Logging;
using nCrunch.TestExecution;
using nCrunch.TestExecution.TimeoutEnforcement;
using System.Threading;

namespace nCrunch.Module.NUnit3.Integration
{
    internal class NUnit3AbortTimeoutEnforcementAction : IAbortTimeoutEnforcementAction
    {        
        private readonly Thread _interactorThread;
        /// <summary>
        /// Volatile because EnforceTimeout and ShouldWaitForAbort may run on different threads.
        /// </summary>
        private volatile bool _waitForAbort;

        public NUnit3AbortTimeoutEnforcementAction()
        {            
            _interactorThread = Thread.CurrentThread;
        }

        public NUnit3Listener Listener { get; set; }

        public void EnforceTimeout(Thread testExecutionThread, ExecutingTest test, TestExecutionMonitor monitor)
        {
            if (test.TestName.IsFixtureTest)
            {
                Logger.LogLine("Aborting NUnit threads executor=" + testExecutionThread.ManagedThreadId + " and interactor=" + _interactorThread.ManagedThreadId + " (fixture-level abort for " + test.TestName + ")");
                Listener.GoDeaf();
                _waitForAbort = true;
                testExecutionThread.Abort();
                _interactorThread.Abort();
                Logger.LogLine("NUnit thread fixture abort calls completed");
            }
            else
            {
                Logger.LogLine("Aborting NUnit thread executor=" + testExecutionThread.ManagedThreadId + " (test-level abort for " + test.TestName + ")");
                testExecutionThread.Abort();
                Logger.LogLine("NUnit thread test abort call completed");
            }
        }

        public bool ShouldWaitForAbort()
        {            
            if (_waitForAbort)
            {
                _waitForAbort = false;
                return true;
            }

            return false;
        }
    }
}
