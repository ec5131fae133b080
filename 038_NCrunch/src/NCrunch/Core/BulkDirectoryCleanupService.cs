/*
 * Deletes directories on a background thread in response to DirectoryCleanupRequestedEvent
 * messages from the EventRouter. Each request is queued under a lock on the queue, and a worker
 * thread is started whenever the active flag is false. The worker takes one directory at a time
 * from the queue and clears the flag when it finds the queue empty, so a later request starts a
 * new thread.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.EventPiping.EventSubscribers;
using nCrunch.Common.IO;
using nCrunch.Common.Threading;

namespace nCrunch.Core
{
    public class DirectoryCleanupRequestedEvent : RoutedEvent
    {
        public DirectoryCleanupRequestedEvent(DirectoryPath directory)
        {
            Directory = directory;
        }

        public DirectoryPath Directory { get; }

        protected override string GetEventSummary()
        {
            return Directory.ToString();
        }
    }

    public class BulkDirectoryCleanupService
    {
        private volatile bool _cleanupThreadIsActive;
        private Queue<DirectoryPath> _directoriesToCleanUp = new Queue<DirectoryPath>();

        public BulkDirectoryCleanupService()
        {
            // EventSubscriptionThread.Any lets the handler run on any thread, which is why the
            // queue is only touched under its lock.
            EventRouter.SubscribeTo<DirectoryCleanupRequestedEvent>(directoryCleanupRequested, EventSubscriptionThread.Any);
        }

        private void directoryCleanupRequested(DirectoryCleanupRequestedEvent e)
        {
            lock (_directoriesToCleanUp)
                _directoriesToCleanUp.Enqueue(e.Directory);
            ensureCleanupThreadIsRunning();
        }

        private void ensureCleanupThreadIsRunning()
        {
            if (_cleanupThreadIsActive)
                return;
            _cleanupThreadIsActive = true;
            ServiceLocator.Get<IThreadFactory>().CreateThread(cleanUpDirectoriesOnBackgroundThread, "BulkDirectoryCleanupService");
        }

        private void cleanUpDirectoriesOnBackgroundThread()
        {
            DirectoryPath directoryToCleanUp;
            while ((directoryToCleanUp = getNextDirectoryToCleanUp()) != null)
            {
                try
                {
                    // A failed delete is swallowed, so one bad directory does not stop the rest of
                    // the queue.
                    directoryToCleanUp.Delete();
                }
                catch
                {
                    // Meh, leave it lying around I guess
                }
            }
        }

        private DirectoryPath getNextDirectoryToCleanUp()
        {
            lock (_directoriesToCleanUp)
            {
                if (_directoriesToCleanUp.Count == 0)
                {
                    // The flag is cleared under the same lock as the empty check, so a directory
                    // queued after this point is handled by a newly started thread.
                    _cleanupThreadIsActive = false;
                    return null;
                }
                return _directoriesToCleanUp.Dequeue();
            }
        }
    }
}
