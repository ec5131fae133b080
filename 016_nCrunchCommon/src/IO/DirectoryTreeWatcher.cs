/*
 * Shares a small set of FileSystemWatcher instances among many directory-tree watchers. A
 * recursive OS watcher is rooted at a watched path only when no existing watcher at that path or
 * above it covers it. When one is created, the watchers rooted at registered paths beneath it are
 * disposed. The OS callbacks only enqueue events. A single background thread drains that queue
 * oldest first and raises the matching event on each tree watcher registered along the event
 * directory's parent chain. All maps are static, so instances across the process cooperate, and an
 * instance receives nothing until EnableRaisingEvents registers it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using nCrunch.Common.Containers;

namespace nCrunch.Common.IO
{
	public class DirectoryTreeWatcher : IDisposable
	{
		/// <summary>
		/// Guards the three registration maps; the event queue is locked separately on its own
		/// list.
		/// </summary>
		private static readonly object _lockHandle = new object();
		/// <summary>
		/// Set on every enqueue so the processing thread wakes without polling.
		/// </summary>
		private static readonly AutoResetEvent _dataInQueueEvent = new AutoResetEvent(false);

		/// <summary>
		/// Tree watchers keyed by the exact directory they watch; dispatch looks them up here.
		/// </summary>
		private static readonly ListDictionary<DirectoryPath, DirectoryTreeWatcher> _treeWatcherByPath = new ListDictionary<DirectoryPath, DirectoryTreeWatcher>();
		/// <summary>
		/// Each tree watcher is listed under every directory from EnumerateParentDirectories of its
		/// path, so the watchers below a path can be found when coverage there changes.
		/// </summary>
		private static readonly ListDictionary<DirectoryPath, DirectoryTreeWatcher> _treeWatcherByParentPath = new ListDictionary<DirectoryPath, DirectoryTreeWatcher>();
		/// <summary>
		/// OS watchers keyed by their root; IncludeSubdirectories makes each report its whole
		/// subtree.
		/// </summary>
		private static readonly System.Collections.Generic.Dictionary<DirectoryPath, FileSystemWatcher> _fileWatchersByPath = new System.Collections.Generic.Dictionary<DirectoryPath, FileSystemWatcher>();

		private static readonly System.Collections.Generic.List<QueuedFileSystemEvent> _eventQueue = new System.Collections.Generic.List<QueuedFileSystemEvent>();

		private readonly DirectoryPath _pathToWatch;
		private readonly int _depth;

		/// <summary>
		/// Set under the queue lock when a processing thread starts and cleared by that thread just
		/// before it exits, so at most one processor runs at a time.
		/// </summary>
		private static volatile bool _queueProcessorActive;

		public DirectoryTreeWatcher(DirectoryPath pathToWatch)
		{
			_pathToWatch = pathToWatch;
			// The depth is the number of backslashes, so C:\a\b gives 2; Dispose uses it to
			// re-cover remaining watchers shallowest first.
			_depth = pathToWatch.AbsolutePath.Count(c => c == '\\');
		}

		public void Dispose()
		{
			// Clearing the handlers first means events dispatched after this point reach no
			// subscriber.
			this.Changed = null;
			this.Deleted = null;
			this.Created = null;
			this.Renamed = null;

			lock (_lockHandle)
			{
				_treeWatcherByPath.Remove(_pathToWatch, this);

				foreach (var parentPath in _pathToWatch.EnumerateParentDirectories())
					_treeWatcherByParentPath.Remove(parentPath, this);

				// Disposes only an OS watcher rooted exactly here; one rooted higher up keeps
				// serving other trees.
				removeAnyFileWatcherAtPath(_pathToWatch);

				// Watchers below this path may have relied on the watcher just removed.
				// Re-covering them shallowest first lets the first new watcher cover the deeper
				// paths, so those find it and create none.
				var watchersSortedByDepth = _treeWatcherByParentPath.Get(_pathToWatch).OrderBy(w => w._depth);

				foreach (var watcher in watchersSortedByDepth)
					ensurePathIsCoveredByFileWatcher(watcher._pathToWatch);
			}
		}

		public event FileSystemEventHandler Changed;
		public event FileSystemEventHandler Deleted;
		public event FileSystemEventHandler Created;
		public event RenamedEventHandler Renamed;

		/// <summary>
		/// Walks upward from the path and returns the first OS watcher registered, which is the one
		/// rooted closest to the path, or null if none is registered. Callers already hold the
		/// lock, and Monitor allows re-entry.
		/// </summary>
		private static FileSystemWatcher getDeepestFileWatcherCoveringPath(DirectoryPath pathToWatch)
		{
			lock (_lockHandle)
			{
				while (pathToWatch != null)
				{
					var watcherForPath = _fileWatchersByPath.TryGet(pathToWatch);

					if (watcherForPath != null)
						return watcherForPath;

					pathToWatch = pathToWatch.Directory;
				}
			}

			return null;
		}

		public void EnableRaisingEvents()
		{
			lock (_lockHandle)
			{
				_treeWatcherByPath.Add(_pathToWatch, this);

				foreach (var parentPath in _pathToWatch.EnumerateParentDirectories())
					_treeWatcherByParentPath.Add(parentPath, this);

				ensurePathIsCoveredByFileWatcher(_pathToWatch);
			}
		}

		/// <summary>
		/// Does nothing when a watcher at or above the path already reports it. Otherwise it roots
		/// a new recursive watcher here and disposes watchers at registered paths beneath it, since
		/// this one now reports their events.
		/// </summary>
		private static void ensurePathIsCoveredByFileWatcher(DirectoryPath path)
		{
			var watcher = getDeepestFileWatcherCoveringPath(path);

			if (watcher == null)
			{
				watcher = new FileSystemWatcher();
				watcher.Path = path.AbsolutePath;
				watcher.Created += ExistingWatcherOnCreated;
				watcher.Changed += ExistingWatcherOnChanged;
				watcher.Deleted += ExistingWatcherOnDeleted;
				watcher.Renamed += ExistingWatcherOnRenamed;

				watcher.IncludeSubdirectories = true;
				// Reporting starts only after all four handlers are attached.
				watcher.EnableRaisingEvents = true;

				lock (_lockHandle)
					_fileWatchersByPath[path] = watcher;

				removeFileWatchersUnderneathPath(path);
			}
		}

		private static void removeFileWatchersUnderneathPath(DirectoryPath path)
		{
			foreach (var watcher in _treeWatcherByParentPath.Get(path).ToArray())
			{
				// Skips the path itself so the watcher just created there survives.
				if (watcher._pathToWatch != path)
					removeAnyFileWatcherAtPath(watcher._pathToWatch);
			}
		}

		private static void removeAnyFileWatcherAtPath(DirectoryPath watchedPath)
		{
			var watcher = _fileWatchersByPath.TryGet(watchedPath);

			if (watcher != null)
			{
				_fileWatchersByPath.Remove(watchedPath);

				// The map entry is removed first so lookups stop returning a watcher being
				// disposed.
				watcher.EnableRaisingEvents = false;
				watcher.Dispose();
			}
		}

		/// <summary>
		/// Handlers run under _lockHandle, so a slow subscriber delays registration and disposal.
		/// An exception from one handler is logged and skips the remaining handlers for that event.
		/// </summary>
		private static void InvokeHandlerForAllDirectoryTreeWatchers(DirectoryPath directory, Action<DirectoryTreeWatcher> handler)
		{
			lock (_lockHandle)
			{
				try
				{
					foreach (var className in directory.GetAllParentDirectories())
					{
						var classDirectoryTreeWatchers = _treeWatcherByPath.Get(className);

						if (classDirectoryTreeWatchers != null)
						{
							foreach (var treeWatcher in classDirectoryTreeWatchers)
								handler(treeWatcher);
						}
					}
				}
				catch (Exception ex)
				{
					ServiceLocator.TryGet<IErrorHandler>()?.LogException(ex, ErrorCategory.Internal);
				}
			}
		}

		/// <summary>
		/// The OS callbacks only enqueue, keeping dispatch off the watcher's callback threads.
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
			Renamed,
		}

		private struct QueuedFileSystemEvent
		{
			public readonly object Sender;
			public readonly object EventArgs;
			public readonly EventType EventType;

			public QueuedFileSystemEvent(object sender, object eventArgs, EventType eventType)
			{
				Sender = sender;
				EventArgs = eventArgs;
				this.EventType = eventType;
			}
		}

		/// <summary>
		/// Starts a processing thread on first use or after the previous one has exited. Failures
		/// are logged rather than thrown back into the watcher callback.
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

						new Thread(processEventQueue)
						               {
										   Name = "NCrunch.DirectoryTreeWatcher",
							               IsBackground = true
						               }.Start();
					}

					_dataInQueueEvent.Set();
				}
			}
			catch (Exception ex)
			{
				ServiceLocator.TryGet<IErrorHandler>()?.LogException(ex, ErrorCategory.Internal);
			}
		}

		/// <summary>
		/// Takes the oldest event each pass. When the queue is empty it waits up to 5000 ms; if no
		/// signal comes and the queue is still empty under the lock, it clears the flag and exits.
		/// An enqueue that takes the lock after this starts a fresh thread.
		/// </summary>
		private static void processEventQueue()
		{
			while (true)
			{
				QueuedFileSystemEvent? pending = null;

				lock (_eventQueue)
				{
					if (_eventQueue.Count > 0)
					{
						pending = _eventQueue[0];
						_eventQueue.RemoveAt(0);
					}
				}

				if (!pending.HasValue)
				{
					// A signal can be left over from an item already taken, so the loop simply
					// rechecks the queue.
					if (_dataInQueueEvent.WaitOne(5000))
						continue;

					lock (_eventQueue)
					{
						if (_eventQueue.Count == 0)
						{
							_queueProcessorActive = false;
						    break;
						}

						continue;
					}
				}

				var pendingSender = pending.Value.Sender;

				if (pending.Value.EventType == EventType.Renamed)
				{
					var typedArgs = (RenamedEventArgs)pending.Value.EventArgs;

					// A rename is reported for both the new and the old directory, so watchers of
					// either tree see it. A watcher covering both is raised twice, but a rename
					// within one directory is reported only once.
					var newDirectory = FilePath.FromPrecheckedAbsolutePath(typedArgs.FullPath).Directory;
					var oldDirectory = FilePath.FromPrecheckedAbsolutePath(typedArgs.OldFullPath).Directory;

					InvokeHandlerForAllDirectoryTreeWatchers(
						newDirectory,
						w => w.Renamed?.Invoke(pendingSender, typedArgs));

					if (oldDirectory != newDirectory)
						InvokeHandlerForAllDirectoryTreeWatchers(
							oldDirectory,
							w => w.Renamed?.Invoke(pendingSender, typedArgs));
				}
				else
				{
					var typedArgs = (FileSystemEventArgs)pending.Value.EventArgs;
					// The directory of the event's file picks the receivers, so a change to
					// C:\a\b\x.txt goes to watchers registered along the parent chain of C:\a\b.
					var directory = FilePath.FromPrecheckedAbsolutePath(typedArgs.FullPath).Directory;

					switch (pending.Value.EventType)
					{
						case EventType.Created:
							InvokeHandlerForAllDirectoryTreeWatchers(directory, w => w.Created?.Invoke(pendingSender, typedArgs));
							break;

						case EventType.Changed:
							InvokeHandlerForAllDirectoryTreeWatchers(directory, w => w.Changed?.Invoke(pendingSender, typedArgs));
							break;

						case EventType.Deleted:
							InvokeHandlerForAllDirectoryTreeWatchers(directory, w => w.Deleted?.Invoke(pendingSender, typedArgs));
							break;
					}
				}
			}
		}
	}
}
