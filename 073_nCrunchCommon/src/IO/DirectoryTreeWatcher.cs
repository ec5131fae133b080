/*
 * Shares a few recursive FileSystemWatcher instances among any number of directory-tree
 * subscriptions, and sends each file-system event to the subscriptions whose tree contains it.
 * Static maps guarded by _lockHandle record subscriptions by their path and by each parent path,
 * along with the OS watchers keyed by the path they watch. Subscribing or disposing rearranges
 * those OS watchers so that a watcher already covering a path from an ancestor is reused rather
 * than duplicated. OS callbacks only enqueue; one background thread drains the queue in order and
 * raises the matching events on the subscribed instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using nCrunch.Common.Containers;

namespace nCrunch.Common.IO
{
	public class DirectoryTreeWatcher : IDisposable
    {
	    /// <summary>
	    /// Guards the three path maps and every call that reads or rearranges them; handler
	    /// dispatch also runs under it.
	    /// </summary>
	    private static readonly object _lockHandle = new object();
	    /// <summary>
	    /// Wakes the queue thread after enqueueEvent adds an item; being auto-reset, each Set
	    /// releases a single WaitOne.
	    /// </summary>
	    private static readonly AutoResetEvent _dataInQueueEvent = new AutoResetEvent(false);
	    /// <summary>
	    /// Subscriptions keyed by their own path; dispatch looks up each directory of an event's
	    /// path here.
	    /// </summary>
	    private static readonly ListDictionary<DirectoryPath, DirectoryTreeWatcher> _treeWatcherByPath = new ListDictionary<DirectoryPath, DirectoryTreeWatcher>();
	    /// <summary>
	    /// Each subscription is listed under every path EnumerateParentDirectories yields for it,
	    /// so a path can find the subscriptions beneath it.
	    /// </summary>
	    private static readonly ListDictionary<DirectoryPath, DirectoryTreeWatcher> _treeWatcherByParentPath = new ListDictionary<DirectoryPath, DirectoryTreeWatcher>();

	    /// <summary>
	    /// OS watchers keyed by the path each one watches. They are recursive, so one at an
	    /// ancestor serves every subscription below it.
	    /// </summary>
	    private static readonly Dictionary<DirectoryPath, FileSystemWatcher> _fileWatchersByPath = new Dictionary<DirectoryPath, FileSystemWatcher>();

	    /// <summary>
	    /// Set and cleared only inside lock(_eventQueue), next to the queue count check. An enqueue
	    /// that sees true is therefore always picked up, because the thread rechecks the count
	    /// under that lock before it exits.
	    /// </summary>
	    private static volatile bool _queueProcessorActive;

	    private readonly DirectoryPath _pathToWatch;
	    private readonly int _depth;

	    public DirectoryTreeWatcher(DirectoryPath pathToWatch)
	    {
	        _pathToWatch = pathToWatch;
            // Depth is the count of separators, used only to order children on dispose so
            // shallower paths get a watcher first and cover deeper ones.
            _depth = pathToWatch.AbsolutePath.Count(c => c == '\\' || c == '/');
	    }

        /// <summary>
        /// Clears handlers first so later dispatches find nothing to raise here. It then drops the
        /// registrations and its own OS watcher, and re-covers subscriptions beneath it shallowest
        /// first. Example: disposing C:\a with children C:\a\b (depth 2) and C:\a\b\c (depth 3)
        /// gives C:\a\b a new watcher, which C:\a\b\c then finds and reuses.
        /// </summary>
        public void Dispose()
        {
            Changed = null;
            Deleted = null;
            Created = null;
            Renamed = null;

			lock (_lockHandle)
			{
                _treeWatcherByPath.Remove(_pathToWatch, this);

                foreach (var parentDirectory in _pathToWatch.EnumerateParentDirectories())
                    _treeWatcherByParentPath.Remove(parentDirectory, this);

                removeAnyFileWatcherAtPath(_pathToWatch);

                foreach (var child in _treeWatcherByParentPath.Get(_pathToWatch).OrderBy(w => w._depth))
                    ensurePathIsCoveredByFileWatcher(child._pathToWatch);
            }
        }

	    public event FileSystemEventHandler Changed;
	    public event FileSystemEventHandler Deleted;
	    public event FileSystemEventHandler Created;
	    public event RenamedEventHandler Renamed;

	    /// <summary>
	    /// Walks upward through Directory until it yields null and returns the first watcher found,
	    /// the nearest at or above the path, or null if none. Re-entering the lock is fine for
	    /// callers that already hold it.
	    /// </summary>
	    private static FileSystemWatcher getDeepestFileWatcherCoveringPath(DirectoryPath pathToWatch)
	    {
	        lock (_lockHandle)
	        {
	            while (pathToWatch != null)
	            {
                    var watcher = _fileWatchersByPath.TryGet(pathToWatch);
                    
                    if (watcher != null)
	                {
                        return watcher;
	                }

	                pathToWatch = pathToWatch.Directory;
	            }
	        }

            return null;
	    }

	    /// <summary>
	    /// Registers this instance under its path and every parent path before covering it, so a
	    /// watcher created later at an ancestor can find and replace one made here.
	    /// </summary>
	    public void EnableRaisingEvents()
	    {
	        lock (_lockHandle)
	        {
                _treeWatcherByPath.Add(_pathToWatch, this);

                foreach (var parentPath in _pathToWatch.EnumerateParentDirectories())
                    _treeWatcherByParentPath.Add(parentPath, this);

                // Runs inside the lock, as in Dispose, so two callers cannot both find no watcher
                // and each create one.
                ensurePathIsCoveredByFileWatcher(_pathToWatch);
            }
        }
        
	    /// <summary>
	    /// Callers hold _lockHandle. Reuses any watcher at the path or above; otherwise it creates
	    /// one at the path. Example: with a watcher at C:\src\lib, subscribing C:\src finds none
	    /// above, creates one at C:\src and disposes the C:\src\lib one. Setting Path to a missing
	    /// directory throws ArgumentException.
	    /// </summary>
	    private static void ensurePathIsCoveredByFileWatcher(DirectoryPath path)
	    {
	        var fileSystemWatcher = getDeepestFileWatcherCoveringPath(path);

	        if (fileSystemWatcher == null)
	        {
	            fileSystemWatcher = new FileSystemWatcher { Path = path.AbsolutePath };

                fileSystemWatcher.Created += ExistingWatcherOnCreated;
                fileSystemWatcher.Changed += ExistingWatcherOnChanged;
                fileSystemWatcher.Deleted += ExistingWatcherOnDeleted;
                fileSystemWatcher.Renamed += ExistingWatcherOnRenamed;

                fileSystemWatcher.IncludeSubdirectories = true;
                fileSystemWatcher.EnableRaisingEvents = true;
                
	            lock (_lockHandle)
	                _fileWatchersByPath[path] = fileSystemWatcher;

	            // Runs only after the new watcher is enabled, so the subtree is not left unwatched
	            // between the two steps.
	            removeFileWatchersUnderneathPath(path);
	        }
	    }

	    /// <summary>
	    /// Removes OS watchers only at the paths of subscriptions listed under this path, skipping
	    /// the path itself, whose new watcher must stay.
	    /// </summary>
	    private static void removeFileWatchersUnderneathPath(DirectoryPath path)
	    {
            foreach (var subWatcher in _treeWatcherByParentPath.Get(path).ToArray())
	        {
                if (subWatcher._pathToWatch != path)
	                removeAnyFileWatcherAtPath(subWatcher._pathToWatch);
	        }
	    }

	    /// <summary>
	    /// Does nothing when no watcher is stored at the path; otherwise unmaps it, stops its
	    /// events and disposes it. Callers hold _lockHandle.
	    /// </summary>
	    private static void removeAnyFileWatcherAtPath(DirectoryPath watchedPath)
	    {
            var watcher = _fileWatchersByPath.TryGet(watchedPath);
	        
            if (watcher != null)
	        {
                _fileWatchersByPath.Remove(watchedPath);
	            watcher.EnableRaisingEvents = false;
                watcher.Dispose();
	        }
	    }

        /// <summary>
        /// Calls handler for the subscriptions registered at each directory GetAllParentDirectories
        /// yields, so a subscription hears about events below its path. Handlers run on the queue
        /// thread under _lockHandle. An exception is logged and skips the remaining subscriptions
        /// for that event.
        /// </summary>
        private static void InvokeHandlerForAllDirectoryTreeWatchers(DirectoryPath directory, Action<DirectoryTreeWatcher> handler)
	    {
			lock (_lockHandle)
			{
				try
				{
                    foreach (var parentDirectory in directory.GetAllParentDirectories())
                    {
                        var watchers = _treeWatcherByPath.Get(parentDirectory);

                        if (watchers != null)
                        {
                            foreach (var watcher in watchers)
                                handler(watcher);
                        }
                    }
				}
				catch (Exception exception)
				{
					ServiceLocator.TryGet<IErrorHandler>()?.LogException(exception, ErrorCategory.Internal);
				}
			}
	    }

	    /// <summary>
	    /// Each of the four OS callbacks only enqueues, so no dispatch or _lockHandle wait happens
	    /// in the watcher's callback.
	    /// </summary>
	    private static void ExistingWatcherOnRenamed(object sender, RenamedEventArgs e)
	    {
            enqueueEvent(new QueuedFileSystemEvent(sender, e, EventType.Renamed));
	    }

	    private static void ExistingWatcherOnDeleted(object sender, FileSystemEventArgs e)
	    {
            enqueueEvent(new QueuedFileSystemEvent(sender, e, EventType.Deleted));
	    }

	    private static void ExistingWatcherOnChanged(object sender, FileSystemEventArgs e)
	    {
            enqueueEvent(new QueuedFileSystemEvent(sender, e, EventType.Changed));
	    }

	    private static void ExistingWatcherOnCreated(object sender, FileSystemEventArgs e)
	    {
            enqueueEvent(new QueuedFileSystemEvent(sender, e, EventType.Created));
	    }

	    private enum EventType
	    {
			Created,
			Changed,
			Deleted,
            Renamed
	    }

	    /// <summary>
	    /// Holds the raw args as object; processEventQueue casts them back by EventType, to
	    /// RenamedEventArgs for Renamed and FileSystemEventArgs otherwise.
	    /// </summary>
	    private struct QueuedFileSystemEvent
	    {
	        public readonly object Sender;
	        public readonly object EventArgs;
	        public readonly EventType EventType;

	        public QueuedFileSystemEvent(object sender, object eventArgs, EventType eventType)
	        {
	            Sender = sender;
	            EventArgs = eventArgs;
	            EventType = eventType;
	        }
	    }

        /// <summary>
        /// Pending events in arrival order, locked on itself rather than _lockHandle so that
        /// callbacks never wait on dispatch.
        /// </summary>
        private static readonly List<QueuedFileSystemEvent> _eventQueue = new List<QueuedFileSystemEvent>();

	    /// <summary>
	    /// Starts the named background thread if none is running, then signals it. Failures are
	    /// logged rather than thrown back to the OS watcher.
	    /// </summary>
	    private static void enqueueEvent(QueuedFileSystemEvent e)
	    {
            try
            {
                lock (_eventQueue)
                {
                    _eventQueue.Add(e);

                    if (!_queueProcessorActive)
                    {
                        _queueProcessorActive = true;
                        new Thread(processEventQueue) { IsBackground = true, Name = "NCrunch.DirectoryTreeWatcher" }.Start();
                    }

                    _dataInQueueEvent.Set();
                }
            }
            catch (Exception exception)
            {
                ServiceLocator.TryGet<IErrorHandler>()?.LogException(exception, ErrorCategory.Internal);
            }
	    }

	    /// <summary>
	    /// Takes one event at a time from the head, so subscribers see events in arrival order on
	    /// this single thread. When the queue is empty it waits up to 5000 ms for a signal. On a
	    /// timeout it rechecks under the lock and exits only if the queue is still empty, leaving
	    /// the next enqueue to start a fresh thread.
	    /// </summary>
	    private static void processEventQueue()
	    {
            while (true)
            {
                QueuedFileSystemEvent? nextQueuedEvent = null;

                lock (_eventQueue)
                {
                    if (_eventQueue.Count > 0)
                    {
                        nextQueuedEvent = _eventQueue[0];
                        _eventQueue.RemoveAt(0);
                    }
                }

                if (nextQueuedEvent == null)
                {
                    if (_dataInQueueEvent.WaitOne(5000))
                        continue;

                    lock(_eventQueue)
                    {
                        if (_eventQueue.Count == 0)
                        {
                            _queueProcessorActive = false;
                            break;
                        }
                    }

                    continue;
                }

                var sender = nextQueuedEvent.Value.Sender;

                switch (nextQueuedEvent.Value.EventType)
                {
                    case EventType.Created:
                        var createdEventArgs = (FileSystemEventArgs)nextQueuedEvent.Value.EventArgs;
                        // Dispatch starts from the directory that holds the item, not the item
                        // itself; a change to C:\src\lib\a.cs dispatches from C:\src\lib.
                        var affectedPath = FilePath.FromPrecheckedAbsolutePath(createdEventArgs.FullPath).Directory;

                        InvokeHandlerForAllDirectoryTreeWatchers(affectedPath,
                            w => w.Created?.Invoke(sender, createdEventArgs));
                        break;

                    case EventType.Changed:
                        var changedEventArgs = (FileSystemEventArgs)nextQueuedEvent.Value.EventArgs;
                        affectedPath = FilePath.FromPrecheckedAbsolutePath(changedEventArgs.FullPath).Directory;

                        InvokeHandlerForAllDirectoryTreeWatchers(affectedPath,
                            w => w.Changed?.Invoke(sender, changedEventArgs));

                        break;

                    case EventType.Deleted:
                        var deletedEventArgs = (FileSystemEventArgs)nextQueuedEvent.Value.EventArgs;
                        affectedPath = FilePath.FromPrecheckedAbsolutePath(deletedEventArgs.FullPath).Directory;

                        InvokeHandlerForAllDirectoryTreeWatchers(affectedPath,
                            w => w.Deleted?.Invoke(sender, deletedEventArgs));
                        break;

                    case EventType.Renamed:
                        var renamedEventArgs = (RenamedEventArgs)nextQueuedEvent.Value.EventArgs;

                        affectedPath = FilePath.FromPrecheckedAbsolutePath(renamedEventArgs.FullPath).Directory;

                        InvokeHandlerForAllDirectoryTreeWatchers(affectedPath,
                            w => w.Renamed?.Invoke(sender, renamedEventArgs));

                        // A rename is also sent to subscribers of the old folder, so a move
                        // between trees reaches both; a subscriber watching both folders gets it
                        // twice. A rename within one folder is sent only once.
                        var oldAffectedPath = FilePath.FromPrecheckedAbsolutePath(renamedEventArgs.OldFullPath).Directory;

                        if (oldAffectedPath != affectedPath)
                            InvokeHandlerForAllDirectoryTreeWatchers(oldAffectedPath,
                                w => w.Renamed?.Invoke(sender, renamedEventArgs));
                        break;
                }
            }
        }
    }
}
