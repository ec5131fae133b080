/*
 * Enforces test timeouts by aborting threads, logging before and after each abort. The interactor
 * thread is the one that constructed the enforcer. A fixture-level timeout silences the listener,
 * sets a flag and aborts both the executor and the interactor; any other test aborts only the
 * executor. CheckWaitForAbort reports that flag once.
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
        bool _waitForAbort;
     
        public NUnit3TestTimeoutEnforcer()
        {
            // Construct on the thread that a fixture-level timeout should abort as the interactor.
            _interactorThread = Thread.CurrentThread;
        }

        public NUnit3Listener Listener { get; set; }

        #region ITestTimeoutEnforcer Members

        public void EnforceTimeout(Thread testExecutionThread, ExecutingTest test, TestTaskOutput output, TestExecutionMonitor monitor)
        {
            if (test.TestName.IsFixtureTest)
            {
                ServiceLocator.Get<nCrunch.Common.Logging.ILogger>().LogLine("Aborting NUnit threads executor=" + testExecutionThread.ManagedThreadId + 
                    " and interactor=" + _interactorThread.ManagedThreadId + 
                    " (fixture-level abort for " + test.TestName + ")");

                // Listener must be assigned before a fixture-level timeout arrives.
                Listener.GoDeaf();
                _waitForAbort = true;

                testExecutionThread.Abort();
                _interactorThread.Abort();

                ServiceLocator.Get<nCrunch.Common.Logging.ILogger>().LogLine("NUnit thread fixture abort calls completed");
            }
            else
            {
                ServiceLocator.Get<nCrunch.Common.Logging.ILogger>().LogLine("Aborting NUnit thread executor=" + 
                    testExecutionThread.ManagedThreadId + 
                    " (test-level abort for " + test.TestName + ")");
             
                testExecutionThread.Abort();

                ServiceLocator.Get<nCrunch.Common.Logging.ILogger>().LogLine("NUnit thread test abort call completed");
            }
        }

        #endregion

        /// <summary>
        /// Clears the flag on the first true result, so a second call after one fixture abort
        /// returns false.
        /// </summary>
        public bool CheckWaitForAbort()
        {
            if (!_waitForAbort)
                return false;
            
            _waitForAbort = false;

            return true;
        }
    }
}
