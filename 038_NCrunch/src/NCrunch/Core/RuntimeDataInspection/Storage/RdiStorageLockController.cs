/*
 * Gives one process at a time ownership of a storage root by writing that process's id into a lock
 * file inside the root. A named mutex built from the root path guards reading and writing that
 * file across processes. If another live process holds the lock, a background thread waits for
 * that process to exit, or for Dispose, and then retries until this process owns the lock.
 * LockIsOwnedByThisProcess reports the outcome and is only ever set to true.
 */
using System;
using System.Diagnostics;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core.RuntimeDataInspection.Storage
{
    public class RdiStorageLockController : IDisposable
    {
        private const string _lockFileName = "NCrunchSnapshotLocks.bin";

        private DirectoryPath _storageRootPath;
        private int _processHoldingLock;
        private ProcessWaitHandle _processWatcher;
        private ManualResetEvent _terminationEvent = new ManualResetEvent(false);

        public RdiStorageLockController( DirectoryPath storageRootPath)
        {
            _storageRootPath = storageRootPath;
            tryAcquireLock();
        }

        private bool safeWait(Mutex mutex)
        {
            // Ten seconds. If the mutex is not obtained in that time, this attempt gives up
            // without retrying here.
            const int timeout = 10*1000;

            try
            {
                if (mutex.WaitOne(timeout))
                    return true;
            }
            catch (AbandonedMutexException)
            {
                // The previous owner exited while holding the mutex, but the wait still grants
                // ownership, so this counts as acquired and the finally block releases it.
                return true;
            }

            return false;
        }

        private void tryAcquireLock()
        {
            if (LockIsOwnedByThisProcess)
                return;

            // Backslashes are replaced because a backslash in a Windows mutex name is read as a
            // namespace separator.
            using (var mutex = new Mutex(false, _storageRootPath.AbsolutePath.Replace(@"\","_")))
            {
                if (!safeWait(mutex))
                    return;

                try
                {
                    var lockFile = _storageRootPath.GetFile(_lockFileName);

                    var currentLockHolder = -1;

                    if (lockFile.Exists())
                        currentLockHolder = BitConverter.ToInt32(lockFile.ReadContentAsBinary(false), 0);

                    var currentProcessId = Process.GetCurrentProcess().Id;

                    // The lock is taken when no file exists, when the file already names this
                    // process, or when the named process no longer exists.
                    if (currentLockHolder < 0 || currentLockHolder == currentProcessId || !ProcessHelper.CheckProcessExists(currentLockHolder))
                    {
                        lockFile.WriteContent(BitConverter.GetBytes(currentProcessId));
                        LockIsOwnedByThisProcess = true;
                        return;
                    }

                    // A new watcher starts only when the holder has changed, so repeated attempts
                    // against the same process do not start extra threads.
                    if (_processHoldingLock != currentLockHolder)
                    {
                        _processHoldingLock = currentLockHolder;
                        _processWatcher?.Close();
                        _processWatcher = new ProcessWaitHandle(currentLockHolder);
                        new Thread(watchLockHolderForTermination).Start();
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }


        private void watchLockHolderForTermination()
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                do
                {
                    try
                    {
                        // Index 0 is the termination event set by Dispose, and it ends the thread.
                        // Otherwise the holder process has exited, or the wait failed, and the
                        // loop retries the acquisition.
                        var signaledHandle = WaitHandle.WaitAny(new WaitHandle[]{_terminationEvent, _processWatcher});
                        if (signaledHandle == 0)
                            return;
                    }
                    catch
                    {
                        // Ignore error and go into a retry loop.
                        Thread.Sleep(100);
                    }

                    tryAcquireLock();
                }
                while (!LockIsOwnedByThisProcess);
            });
        }

        public void Dispose()
        {
            _terminationEvent.Set();
        }

        public bool LockIsOwnedByThisProcess
        {
            get;
            private set;
        }
    }
}
