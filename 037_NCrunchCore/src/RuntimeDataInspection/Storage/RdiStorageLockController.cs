/*
 * Decides which process may manage a storage root. It records the holding process id in a lock
 * file at the root, and a named mutex serialises access to that file across processes. When
 * another live process holds the lock, a background thread waits for that process to exit and
 * retries until it takes the lock or is disposed.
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

        private readonly DirectoryPath _storageRootPath;
        private int _processHoldingLock;
        private ProcessWaitHandle _processWatcher;
        /// <summary>
        /// Dispose sets this event so the watcher thread stops waiting and exits.
        /// </summary>
        private ManualResetEvent _terminationEvent = new ManualResetEvent(false);

        public RdiStorageLockController(DirectoryPath storageRootPath)
        {
            _storageRootPath = storageRootPath;
            tryAcquireLock();
        }

        /// <summary>
        /// Waits up to 10 seconds. An abandoned mutex, whose previous owner exited without
        /// releasing it, still counts as acquired. A timeout returns false and skips this attempt.
        /// </summary>
        private bool safeWait(Mutex mutex)
        {
            try
            {
                if (mutex.WaitOne(10000))
                    return true;
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
            return false;
        }
        
        private void tryAcquireLock()
        {
            if (LockIsOwnedByThisProcess)
                return;

            // The mutex name comes from the root path with backslashes replaced, because a
            // backslash in a mutex name marks a namespace prefix. Every process using the same
            // root derives the same name.
            using (var mutex = new Mutex(false, _storageRootPath.AbsolutePath.Replace(@"\", "_")))
                if (safeWait(mutex))
                {
                    try
                    {
                        FilePath lockFile = _storageRootPath.GetFile(_lockFileName);
                        int holdingProcessId = -1;
                        // The first four bytes of the file are read as the holder's process id; -1
                        // means no lock file exists.
                        if (lockFile.Exists())
                            holdingProcessId = BitConverter.ToInt32(lockFile.ReadContentAsBinary(), 0);

                        int processId = Process.GetCurrentProcess().Id;
                        // The lock is claimed when there is no file, when the recorded id is this
                        // process, or when the recorded process no longer exists; this process's
                        // id is then written over the file.
                        if (holdingProcessId < 0 || holdingProcessId == processId || !ProcessHelper.CheckProcessExists(holdingProcessId))
                        {
                            lockFile.WriteContent(BitConverter.GetBytes(processId));
                            LockIsOwnedByThisProcess = true;
                            return;
                        }

                        // A new watcher thread is started only when the holder differs from the
                        // one already being watched, so repeated attempts against the same holder
                        // do not start extra threads.
                        if (_processHoldingLock != holdingProcessId)
                        {
                            _processHoldingLock = holdingProcessId;
                            _processWatcher?.Close();
                            _processWatcher = new ProcessWaitHandle(holdingProcessId);
                            new Thread(watchLockHolderForTermination).Start();
                        }
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
        }

        /// <summary>
        /// WaitAny index 0 is the termination event, which ends the thread. Otherwise the holder
        /// has exited and the lock is retried. An exception while waiting leads to a 100 ms pause
        /// and then a retry. The loop continues until this process owns the lock.
        /// </summary>
        private void watchLockHolderForTermination()
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                do
                {
                    try
                    {
                        if (WaitHandle.WaitAny(new WaitHandle[] { _terminationEvent, _processWatcher }) == 0)
                            return;
                    }
                    catch
                    {
                        Thread.Sleep(100);
                    }

                    tryAcquireLock();
                } while (!LockIsOwnedByThisProcess);
            });
        }

        /// <summary>
        /// Only signals the watcher thread to stop; the lock file is left in place.
        /// </summary>
        public void Dispose()
        {
            _terminationEvent.Set();
        }

        public bool LockIsOwnedByThisProcess { get; private set; }
    }
}
