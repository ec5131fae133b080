/*
 * Shuts down test runner processes once test execution work is finished, when the setting asks for
 * it. Each task processed event and each tasks removed from queue event triggers a check. The
 * check stops if the setting is off or if any local test execution task in the queue is still
 * unprocessed, and otherwise clears the TestRunner process pool.
 */
using System.Linq;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Model
{
    public class TestTaskRunnerTerminator
    {
        public TestTaskRunnerTerminator()
        {
            EventRouter.SubscribeTo<TaskProcessedEvent>(e => checkForTaskRunnersThatNeedTermination());
            EventRouter.SubscribeTo<TasksRemovedFromQueueEvent>(e => checkForTaskRunnersThatNeedTermination());
        }

        private void checkForTaskRunnersThatNeedTermination()
        {
			if (!ServiceLocator.Get<CoreSettings>().TerminateTestRunnerTasksOnExecutionComplete.Get())
            {
                return;
            }
            
            // Waiting for every local test task means runners stay alive until the last one is
            // processed or leaves the queue.
            if (ServiceLocator.Get<IProcessingQueue>().Tasks.OfType<LocalTestExecutionTask>().Any(t => !t.IsProcessed))
            {
                return;
            }

            ServiceLocator.Get<IProcessPool>().ClearProcesses(ProcessPoolType.TestRunner);
        }
    }
}
