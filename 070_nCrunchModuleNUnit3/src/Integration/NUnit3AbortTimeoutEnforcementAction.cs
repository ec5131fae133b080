/*
 * Enforces test timeouts in NUnit runs by aborting threads. A test-level timeout aborts only the
 * executing thread. A fixture-level timeout silences the listener, aborts both the executing
 * thread and the interactor thread, and arms a one-shot flag.
 */
using nCrunch.Common.Logging;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using System.Threading;
using nCrunch.TestExecution.Reflection.Clr;
using nCrunch.TestExecution.TimeoutEnforcement;

namespace nCrunch.Module.NUnit3.Integration
{
	[Isolated(IsolationMode.IsolatedInDotNetClassic)]
	internal class NUnit3AbortTimeoutEnforcementAction : IAbortTimeoutEnforcementAction
	{
		private readonly Thread _interactorThread;
		private volatile bool _waitForAbort;

		public NUnit3AbortTimeoutEnforcementAction()
		{
			// The interactor is whichever thread constructs this object, so it must be created on
			// the thread that talks to NUnit.
			_interactorThread = Thread.CurrentThread;
		}

		public NUnit3Listener Listener { get; set; }

		public void EnforceTimeout(Thread testExecutionThread, ExecutingTest test, TestExecutionMonitor monitor)
		{
			if (test.TestName.IsFixtureTest)
			{
				Logger.LogLine("Aborting NUnit threads executor=" + testExecutionThread.ManagedThreadId + " and interactor=" + _interactorThread.ManagedThreadId + " (fixture-level abort for " + test.TestName + ")");
				
				// If we do not go deaf here, we may receive a callback from the runner indicating a Stop event (due to the Aborting of the threads)
				Listener.GoDeaf();
				// Listener must already be assigned, or the GoDeaf call above throws before any
				// abort happens.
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
			// Read-and-reset: returns true once after each fixture-level abort, then false until
			// the next one.
			if (_waitForAbort)
			{
				_waitForAbort = false;
				return true;
			}

			return false;
		}
	}
}
