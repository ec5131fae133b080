/*
 * Runs a callback on a background thread once the handle built from the owner process id is
 * signaled, unless Dispose signals the exit event first.
 */
namespace NCrunch.TaskRunner
{
    using System;
    using System.Threading;
    using nCrunch.Common;

    public class ProcessWatcher : IDisposable
    {
        private ProcessWaitHandle m_WaitHandle;
        private ManualResetEvent m_ExitHandle = new ManualResetEvent(false);

        public ProcessWatcher(int ownerProcessId, Action actionOnTermination)
        {
            m_WaitHandle = new ProcessWaitHandle(ownerProcessId);

            var watcherThread = new Thread(StartWatcher);
            watcherThread.Start(actionOnTermination);
        }

        private void StartWatcher(object actionOnTermination)
        {
            var waitHandles = new WaitHandle[2];

            waitHandles[0] = m_ExitHandle;
            waitHandles[1] = m_WaitHandle;

            // Index 0 is the exit event, so a Dispose wakes the thread and returns without calling
            // the action.
            if (WaitHandle.WaitAny(waitHandles) <= 0) return;

            ((Action) actionOnTermination)();
        }

        public void Dispose()
        {
            // Nulling the fields afterwards leaves the waiting thread unaffected, since its array
            // holds its own references.
            m_ExitHandle.Set();
            m_ExitHandle = null;
            m_WaitHandle = null;
        }
    }
}
