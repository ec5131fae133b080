/*
 * Disposable struct around Monitor, meant for a using block. The constructor either blocks until
 * it holds the lock or tries once without waiting. Dispose releases the lock only if it was
 * acquired.
 */
using System;
using System.Threading;

namespace nCrunch.TestExecution
{
    public struct ExecutionMonitorLock : IDisposable
    {
        private object _lockHandle;
        private bool _acquired;

        public ExecutionMonitorLock(object lockHandle, bool continueIfCannotAcquireLock)
        {
            _lockHandle = lockHandle;
            _acquired = false;

            if (continueIfCannotAcquireLock)
            {
                // TryEnter with no timeout returns at once; if another thread holds the lock, this
                // entry is left unacquired.
                _acquired = Monitor.TryEnter(_lockHandle);
            }
            else
            {
                Monitor.Enter(_lockHandle);
                _acquired = true;
            }
        }

        public void Dispose()
        {
            if (_acquired)
                Monitor.Exit(_lockHandle);
        }
    }
}
