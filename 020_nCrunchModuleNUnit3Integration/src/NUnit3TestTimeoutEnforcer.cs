/*
 * Enforces a test timeout by aborting threads: a test-level timeout aborts only the execution
 * thread, while a fixture-level one also silences the listener, aborts the thread that created the
 * enforcer, and raises a one-shot flag read by CheckWaitForAbort.
 */
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.TestExecution;

namespace nCrunch.Module.NUnit3.Integration
{
    internal class NUnit3TestTimeoutEnforcer : ITestTimeoutEnforcer
    {
        private Thread _interactorThread;
        private bool _waitForAbort;
        
        public NUnit3TestTimeoutEnforcer()
        {
            // The creating thread becomes the interactor that is aborted on fixture-level
            // timeouts.
            _interactorThread = Thread.CurrentThread;
        }

        public NUnit3Listener Listener { get; set; }

        public void EnforceTimeout(Thread testExecutionThread, ExecutingTest test, TestTaskOutput output, TestExecutionMonitor monitor)
        {
            if (test.TestName.IsFixtureTest)
            {
                ServiceLocator.Get<ILogger>().LogLine("Aborting NUnit threads executor=" + testExecutionThread.ManagedThreadId + " and interactor=" + _interactorThread.ManagedThreadId + " (fixture-level abort for " + test.TestName + ")");
                // Listener must be assigned before any fixture-level timeout reaches this call.
                Listener.GoDeaf();
                // The flag is set before the aborts, so code handling the abort can observe it.
                _waitForAbort = true;
                testExecutionThread.Abort();
                _interactorThread.Abort();
                ServiceLocator.Get<ILogger>().LogLine("NUnit thread fixture abort calls completed");
            }
            else
            {
                ServiceLocator.Get<ILogger>().LogLine("Aborting NUnit thread executor=" + testExecutionThread.ManagedThreadId + " (test-level abort for " + test.TestName + ")");
                testExecutionThread.Abort();
                ServiceLocator.Get<ILogger>().LogLine("NUnit thread test abort call completed");
            }
        }

        public bool CheckWaitForAbort()
        {
            // The flag is cleared on read, so one fixture abort yields true once and then false.
            if (_waitForAbort)
            {
                _waitForAbort = false;
                return true;
            }

            return false;
        }
    }
}
