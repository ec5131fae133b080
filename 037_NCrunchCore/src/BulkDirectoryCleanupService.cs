/*
 * Deletes directories in the background as DirectoryCleanupRequestedEvent events arrive through
 * the event router. Each request is queued under a lock, and a worker thread is started only when
 * the active flag shows none running. The worker drains the queue one directory at a time and
 * clears the flag when it finds the queue empty, so the next request starts a fresh thread.
 * Deletion failures are swallowed.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Threading;
using System.Collections.Generic;

namespace nCrunch.Core;

/// <summary>
/// Carries the directory to delete; its event summary is the path text.
/// </summary>
public class DirectoryCleanupRequestedEvent : RoutedEvent
{
    public DirectoryCleanupRequestedEvent(DirectoryPath directory)
    {
        Directory = directory;
    }

    public DirectoryPath Directory { get; }
    protected override string GetEventSummary() => Directory.ToString();
}

public class BulkDirectoryCleanupService
{
    private volatile bool _cleanupThreadIsActive = false;
    private Queue<DirectoryPath> _directoriesToCleanUp = new Queue<DirectoryPath>();

    public BulkDirectoryCleanupService()
    {
        EventRouter.SubscribeTo<DirectoryCleanupRequestedEvent>(directoryCleanupRequested, EventSubscriptionThread.Global);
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
        // The flag is set before the thread is created so requests arriving meanwhile don't start
        // another.
        _cleanupThreadIsActive = true;
        ServiceLocator.Get<IThreadFactory>().CreateThread(cleanUpDirectoriesOnBackgroundThread, "BulkDirectoryCleanupService");
    }

    private void cleanUpDirectoriesOnBackgroundThread()
    {
        DirectoryPath nextDirectory;
        while ((nextDirectory = getNextDirectoryToCleanUp()) != null)
        {
            try
            {
                nextDirectory.Delete();
            }
            catch
            {
                // Not particularly important.
                // The performance benefit is the main objective here.
            }
        }
    }

    private DirectoryPath getNextDirectoryToCleanUp()
    {
        lock (_directoriesToCleanUp)
        {
            if (_directoriesToCleanUp.Count == 0)
            {
                // Clearing the flag under the same lock used for enqueueing means a directory
                // queued after this point sees the flag false and starts a new worker, so it isn't
                // left in the queue unprocessed.
                _cleanupThreadIsActive = false;
                return null;
            }

            return _directoriesToCleanUp.Dequeue();
        }
    }
}
