/*
 * Merges many requests into at most one pending background-priority dispatcher operation that runs
 * the action. Request sets _requested and queues execute only when no operation is outstanding.
 * execute clears the flag before running the action, so requests made during the run queue exactly
 * one more pass afterwards. All fields are read and written under _lockHandle. The abort handler
 * and Dispose clear _operation so that later requests are not blocked by a dead operation.
 */
using System;
using System.Windows.Threading;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI
{
    public class CoalescingDispatcherAction : IDisposable
    {
        private readonly Dispatcher _dispatcher;
        private readonly Action _action;
        private DispatcherOperation _operation;
        private bool _requested;
        private bool _disposed;
        private readonly object _lockHandle = new object();

        public CoalescingDispatcherAction(Dispatcher dispatcher, Action action)
        {
            _dispatcher = dispatcher;
            _action = action;
        }

        public void Request()
        {
            lock (_lockHandle)
            {
                if (_disposed || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
                    return;

                _requested = true;
                // An operation is already queued; the flag set above is enough for that run to
                // pick up this request.
                if (_operation != null)
                    return;

                _operation = _dispatcher.BeginInvoke(DispatcherPriority.Background, execute);
                _operation.Aborted += operationAborted;

                // Covers an operation that comes back already aborted, so _operation is not left
                // holding it and blocking every later Request.
                if (_operation.Status == DispatcherOperationStatus.Aborted)
                {
                    clearOperation();
                }
            }
        }

        private void execute()
        {
            lock (_lockHandle)
            {
                if (_disposed)
                    return;

                // Cleared before the action runs, so a Request arriving during the action sets it
                // again and triggers the re-queue in the finally block.
                _requested = false;
            }

            try
            {
                _action();
            }
            finally
            {
                lock (_lockHandle)
                {
                    // The operation slot must be freed first, or the Request below would see a
                    // pending operation and return without queuing.
                    clearOperation();

                    if (_requested)
                    {
                        // Request takes the same lock again; C# lock is reentrant on the same
                        // thread, so this does not deadlock.
                        Request();
                    }
                }
            }
        }

        private void operationAborted(object sender, EventArgs e)
        {
            lock (_lockHandle)
            {
                // Ignores aborts from an operation that has already been replaced or cleared.
                if (sender == _operation)
                {
                    clearOperation();
                }
            }
        }

        private void clearOperation()
        {
            if (_operation != null)
                _operation.Aborted -= operationAborted;

            _operation = null;
        }

        public void Dispose()
        {
            lock (_lockHandle)
            {
                _disposed = true;
                _requested = false;
                // The reference is kept before clearOperation nulls the field and unhooks the
                // handler, so the Abort below does not run operationAborted.
                var operation = _operation;
                clearOperation();
                if (operation != null)
                {
                    operation.Abort();
                }
            }
        }
    }
}
