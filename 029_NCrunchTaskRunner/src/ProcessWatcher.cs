/*
 * Runs a callback on its own thread once a given process exits, unless the watcher is disposed
 * first.
 */
using System;
using System.Threading;
using nCrunch.Common;

namespace nCrunch.Common
{
    public class ProcessWatcher : IDisposable
    {
        private ProcessWaitHandle _waitHandle;
        private ManualResetEvent _disposedEvent = new ManualResetEvent(false);

        public ProcessWatcher(int ownerProcessId, Action actionOnTermination)
        {
            _waitHandle = new ProcessWaitHandle(ownerProcessId);

            var watcherThread = new Thread(watchProcessForTermination);
            watcherThread.Start(actionOnTermination);
        }

        /// <summary>
        /// Starts watching the process; the action runs once it has exited.
        /// </summary>
        public static ProcessWatcher Watch(int processId, Action actionOnTermination)
        {
            return new ProcessWatcher(processId, actionOnTermination);
        }

        private void watchProcessForTermination(object actionOnTermination)
        {
            // WaitAny returns the lowest index among signalled handles, and index 0 is the
            // disposal event, so the action runs only when the process handle alone wakes the
            // thread.
            if (WaitHandle.WaitAny(new WaitHandle[] { _disposedEvent, _waitHandle }) > 0)
            {
                (actionOnTermination as Action)();
            }
        }

        public void Dispose()
        {
            // Signalling wakes the watcher thread so it returns without invoking the action.
            _disposedEvent.Set();
            _disposedEvent = null;
            _waitHandle = null;
        }
    }
}
