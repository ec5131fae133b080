/*
 * Watches the directories that hold one component's files and turns each file-system event into a
 * routed event that is handled on the main thread. FileSystemWatcher callbacks only publish a
 * FileSystemEventArgsEvent keyed by the component's unique name. The subscribed handler reloads
 * matching members and assembly references, or announces a project file change, all under one
 * lock. Each member or reference reload bumps the shared snapshot version and pushes the change to
 * the grid client. StartWatchingFileSystemForChangesToComponent must run before StopWatchingFiles,
 * because it is what assigns _component.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Common.IO;
using nCrunch.Core.Events;
using nCrunch.Core.Hashing;
using nCrunch.Core.ProjectItems;
using nCrunch.Client.Grid;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn.Synchronisation
{
    public class ComponentFileSystemSynchroniser
    {
        private SnapshotComponent _component;
        private readonly List<FileSystemWatcher> _fileWatchers = new List<FileSystemWatcher>();
        private readonly IComponentMemberFileLoader _fileLoader;
        private readonly object _syncObject = new object();
        private readonly IEditorWindowManager _windowManager = ServiceLocator.Get<IEditorWindowManager>();
        private readonly CoreDocumentWindowMonitor _windowMonitor;

        /// <summary>
        /// Queued work item for one changed path. Key returns the component name, which is what the
        /// subscription filters on, so each synchroniser only handles events for its own component.
        /// RemainingRetryAttempts counts down across republished copies of the event.
        /// </summary>
        private sealed class FileSystemEventArgsEvent : RoutedEvent
        {
            private readonly ComponentUniqueName _component;

            public FileSystemEventArgsEvent(ComponentUniqueName component, String path, Int32 remainingRetryAttempts)
            {
                _component = component;
                RemainingRetryAttempts = remainingRetryAttempts;
                AbsolutePath = path;
            }

            public Int32 RemainingRetryAttempts { get; private set; }

            public String AbsolutePath { get; private set; }

            public override Object Key
            {
                get { return _component; }
            }

            protected override String GetEventSummary()
            {
                return _component + ": " + AbsolutePath;
            }
        }

        public ComponentFileSystemSynchroniser(CoreDocumentWindowMonitor windowMonitor)
        {
            _windowMonitor = windowMonitor;
            _fileLoader = ServiceLocator.Get<IComponentMemberFileLoader>();
        }

        public void StartWatchingFileSystemForChangesToComponent(SnapshotComponent component)
        {
            _component = component;

            // The filter key is the unique name, matching the event's Key, so events from other
            // components' watchers never reach this handler.
            EventRouter.SubscribeTo<FileSystemEventArgsEvent>(PerformQueuedFileUpdate, EventSubscriptionThread.MainThread, _component.UniqueName);

            foreach (var watchedDirectoryPath in ComponentWatchedDirectoriesResolver.GetDirectoryPathsToWatchForComponent(component))
            {
                ServiceLocator.Get<ILogger>().LogLine("Watching '{0}' for project '{1}'", component.DteName, watchedDirectoryPath);

                var watcher = new FileSystemWatcher(watchedDirectoryPath.AbsolutePath);
                watcher.Changed += QueueFileUpdate;
                watcher.Deleted += QueueFileUpdate;
                watcher.Renamed += QueueFileUpdate;
                watcher.Created += QueueFileUpdate;
                watcher.EnableRaisingEvents = true;
                watcher.IncludeSubdirectories = true;
                _fileWatchers.Add(watcher);
            }
        }

        public void StopWatchingFiles()
        {
            // Watchers are switched off, not removed from the list. The call dereferences
            // _component, so it needs a prior start.
            _fileWatchers.Do(w => w.EnableRaisingEvents = false);

            EventRouter.UnsubscribeFrom<FileSystemEventArgsEvent>(PerformQueuedFileUpdate, _component.UniqueName);
        }

        /// <summary>
        /// Runs on the watcher's thread. It does no loading itself and only publishes, with a
        /// starting budget of 200 attempts.
        /// </summary>
        private void QueueFileUpdate(Object sender, FileSystemEventArgs e)
        {
            EventRouter.Publish(new FileSystemEventArgsEvent(_component.UniqueName, e.FullPath, 200));

            // A rename publishes both the new and the old path, so members or references at either
            // location get re-examined.
            if (e.ChangeType == WatcherChangeTypes.Renamed)
            {
                EventRouter.Publish(new FileSystemEventArgsEvent(_component.UniqueName, ((RenamedEventArgs)e).OldFullPath, 200));
            }
        }

        private void PerformQueuedFileUpdate(FileSystemEventArgsEvent e)
        {
            try
            {
                try
                {
                    PerformFileUpdateInternal(FilePath.FromAbsolutePath(e.AbsolutePath));
                }
                catch (IOException)
                {
                    // Each IOException republishes the path with one fewer attempt. Starting at
                    // 200, the event that arrives with 1 fails to 0 and gives up, so there are at
                    // most 200 tries and 199 republishes.
                    var remainingRetryAttempts = e.RemainingRetryAttempts - 1;

                    if (remainingRetryAttempts <= 0)
                    {
                        ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Warning, "Giving up trying to update file " + e.AbsolutePath);
                        return;
                    }

                    EventRouter.Publish(new FileSystemEventArgsEvent(_component.UniqueName, e.AbsolutePath, remainingRetryAttempts));

                    // Pauses the handling thread for 100 ms before the retry is processed. With a
                    // full budget of failures, that adds up to about 19.9 seconds.
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        private void PerformFileUpdateInternal(FilePath fileToUpdate)
        {
            SnapshotComponentMember member;

            // Serialises updates, so member, reference and project checks for one path run as a
            // unit.
            lock (_syncObject)
            {
                var affectedMember = _component.Members.Where(m => m.FilePath == fileToUpdate).ToArray();

                foreach (var componentMember in affectedMember)
                {
                    member = componentMember;
                    // A member whose document is open in an editor window is skipped, and changes
                    // on disk are not loaded for it.
                    if (_windowMonitor.IsDocumentOpen(member.FilePath)) continue;
                    PerformMemberUpdate(member);                    
                }

                var affectedReferences = _component.AssemblyReferences.Where(r => r.File.Path == fileToUpdate).ToArray();
                foreach (var assemblyReference in affectedReferences)
                    PerformReferenceUpdate(assemblyReference);

                // Project file edits are only announced for components loaded from a file.
                if (_component.IsLoadedFromFile && _component.ProjFilePath == fileToUpdate)
                    EventRouter.Publish(new ComponentProjectFileUpdatedEvent(_component.ProjFilePath));
            }            
        }

        private void PerformReferenceUpdate(AssemblyReference assemblyReference)
        {
            // The reference version is bumped and its hash recomputed from disk. The snapshot
            // version is then bumped, and the new version and hash are sent to the grid client.
            assemblyReference.Version++;
            assemblyReference.Hash = ServiceLocator.Get<IHashCache>().GetHashForFile(assemblyReference.File.Path);
            
            var snapshot = ServiceLocator.Get<ISnapshot>();
            snapshot.Version++;

            ServiceLocator.Get<IGridClient>().SynchroniseReferencedAssemblyUpdate(assemblyReference.File.Path, snapshot.Version, assemblyReference.Hash);
            EventRouter.Publish(new ComponentAssemblyReferenceUpdatedEvent(_component, assemblyReference));
        }

        private void PerformMemberUpdate(SnapshotComponentMember member)
        {
            // Nothing happens unless the loader reports that the content changed, so touching a
            // file without editing it leaves the snapshot version alone.
            if (!_fileLoader.LoadMemberContentIfChanged(member))
                return;

            var snapshot = ServiceLocator.Get<ISnapshot>();
            snapshot.Version++;

            ServiceLocator.Get<IGridClient>().SynchroniseComponentMemberUpdate(member, snapshot.Version);
            EventRouter.Publish(new ComponentMemberUpdatedEvent(_component, member));
        }
    }
}
