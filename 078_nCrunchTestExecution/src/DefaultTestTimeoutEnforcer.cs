/*
 * Reports a timed-out test back over IPC. The timed-out test is finished with a timeout result,
 * and if it is a fixture, its child results in the output are failed with zero time. Every other
 * test still under execution is finished as a related-timeout failure. The logged text is then
 * copied into the output before the result is forced through the pipe.
 */
using System.Linq;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.Logging;

namespace nCrunch.TestExecution
{
    public class DefaultTestTimeoutEnforcer : ITestTimeoutEnforcer
    {
        private IIpcMessageProcessor _ipcMessageProcessor;

        public DefaultTestTimeoutEnforcer(IIpcMessageProcessor ipcMessageProcessor)
        {
            _ipcMessageProcessor = ipcMessageProcessor;
        }

        public void EnforceTimeout(Thread testExecutionThread, ExecutingTest test, TestTaskOutput output, TestExecutionMonitor monitor)
        {
            ServiceLocator.Get<ILogger>().LogLine("Performing abort of thread " + testExecutionThread.ManagedThreadId + " through process termination");
            
            test.FinishWithTimeout(output, null);
            
            if (test.TestName.IsFixtureTest)
                markChildTestsAsFailed(test, output);

            // The reference check skips the timed-out test so that it is not finished a second
            // time as a related timeout.
            foreach (var executingTest in monitor.TestsUnderExecution.Where(executingTest => !ReferenceEquals(executingTest, test)))
            {
                executingTest.FinishWithRelatedTestTimeout(output);
            }

            // The registered logger must be an InMemoryLogger or this cast throws; the captured
            // text includes the abort line logged above.
            output.OutputText = ((InMemoryLogger)ServiceLocator.Get<ILogger>()).GetLoggedData();

            _ipcMessageProcessor.ForceResultBackThroughPipe(output);
        }

        private void markChildTestsAsFailed(ExecutingTest fixtureTest, TestTaskOutput output)
        {
            foreach (var childTest in output.Tests.Where(t => t.TestName.TestFixtureName == fixtureTest.TestName))
            {
                childTest.TestExecutionTime = System.TimeSpan.Zero;
                childTest.Result = ExecutedTest.ExecutionResult.Fail;
            }
        }

        public bool CheckWaitForAbort()
        {
            return true;
        }
    }
}
