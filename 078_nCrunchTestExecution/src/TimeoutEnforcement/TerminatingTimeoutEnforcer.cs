using System;
using System.Threading;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;

namespace nCrunch.TestExecution.TimeoutEnforcement
{
    /// <summary>
    /// Enforces timeouts by reporting results and forcing them back over IPC, then relying on
    /// process termination rather than aborting the thread.
    /// </summary>
    public class TerminatingTimeoutEnforcer : BaseTimeoutEnforcer
    {
        private volatile bool _terminationInProgress;
        private readonly IIpcMessageProcessor _ipcMessageProcessor;
        private readonly bool _usePassiveLock;

        public TerminatingTimeoutEnforcer(TestExecutionMonitor monitor, IIpcMessageProcessor ipcMessageProcessor, bool usePassiveLock)
            : base(monitor)
        {
            _ipcMessageProcessor = ipcMessageProcessor;
            _usePassiveLock = usePassiveLock;
        }

        public override void ExecuteWithPossibleEnforcement(Action codeToExecute)
        {
            codeToExecute();
            // Keeps this thread from going on to dispose output while termination is under way.
            if (_terminationInProgress) // the code was executed but we didn't terminate, most probably because we were debugging and the timeout expired so sleep the rest out 
                Thread.Sleep(60000);
        }

        protected override void PerformEnforcement(ExecutingTest test)
        {
            _terminationInProgress = true; // do not want to dispose output on other threads, this thread is waiting for it to complete and then will call dispose
            Logger.LogLine("Performing abort of executing thread through process termination");

            // The timed-out test is finished first; every other running test is then reported as
            // failing because of a related timeout.
            test.FinishWithTimeout(_monitor.TestTaskOutput, null);
            if (test.TestName.IsFixtureTest)
                _monitor.MarkChildTestsAsFailed(test);

            foreach (var relatedTest in _monitor.TestsUnderExecution)
            {
                if (!ReferenceEquals(relatedTest, test))
                    relatedTest.FinishWithRelatedTestTimeout(_monitor.TestTaskOutput);
            }

            // Results are pushed through the pipe last, once every running test has a final state.
            _ipcMessageProcessor.ForceResultBackThroughPipe(_monitor.TestTaskOutput);
        }

        protected override bool ShouldEnforce(ResolvedTimeout timeout)
        {
            // Unlike the base rule, timeouts the framework already enforces are enforced here too.
            return timeout.Value > 0;
        }

        protected override ExecutionMonitorLock GetLock()
        {
            // The passive lock only tries to lock, so an expiry that cannot get the monitor lock
            // may not block.
            return _usePassiveLock ? _monitor.TryToLock() : _monitor.Lock();
        }
    }
}
