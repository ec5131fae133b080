/*
 * Keeps one FileSystemWatcher per existing settings file path, keyed by FilePath. Every Changed
 * notification publishes a ConfigurationFileChangedExternallyEvent carrying the target given when
 * the file was added. Deleting or renaming the file disposes its watcher and drops the entry, so
 * IsWatching turns false and a later AddFileToWatch can watch it again. Reset disposes and clears
 * every entry, while Dispose only disposes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Settings
{
    public class SettingsFileWatcher: IDisposable
    {
        private Dictionary<FilePath, FileSystemWatcher> _watchers;

        public SettingsFileWatcher()
        {
            _watchers = new Dictionary<FilePath, FileSystemWatcher>();
        }

        public void Dispose()
        {
            // Unlike Reset, the dictionary keeps its entries, so IsWatching still reports true
            // after disposal.
            foreach (var watcher in _watchers)
                watcher.Value.Dispose();
        }

        public void Reset()
        {
            foreach (var watcher in _watchers)
                watcher.Value.Dispose();
            _watchers.Clear();
        }

        public void AddFileToWatch(FilePath filePath, SettingsTarget settingsTarget)
        {
            // Already-watched paths are ignored, so a second call with a different target keeps
            // the first target. Files that do not exist yet are also ignored.
            if (_watchers.ContainsKey(filePath) || !filePath.Exists())
                return;

            // The watcher watches the file's directory, filtered to the exact file name.
            var watcher = new FileSystemWatcher(filePath.Directory.AbsolutePath, filePath.GetFileName());
            // Publishes on every Changed raise, and one save can raise several, so handlers may
            // see repeated events.
            watcher.Changed += (_, _) => {
                EventRouter.Publish(new ConfigurationFileChangedExternallyEvent(settingsTarget));
            };
            watcher.Deleted += stopWatching;
            watcher.Renamed += stopWatchingMovedFile;
            watcher.EnableRaisingEvents = true;
            _watchers.Add(filePath, watcher);
        }

        public void RemoveFileFromWatch(FilePath file)
        {
            var watcher = _watchers.TryGet(file);
            if (watcher != null)
            {
                watcher.Dispose();
                _watchers.Remove(file);
            }
        }

        private void stopWatching(object sender, FileSystemEventArgs e)
        {
            // The key is rebuilt from the reported full path, so removal depends on it comparing
            // equal to the FilePath that was added.
            _watchers.Remove(FilePath.FromAbsoluteOrRelativePath(e.FullPath));
            ((FileSystemWatcher) sender).EnableRaisingEvents = false;
            ((FileSystemWatcher) sender).Dispose();
        }

        private void stopWatchingMovedFile(object sender, RenamedEventArgs e)
        {
            // Removal uses the old path because the entry was keyed by it; the file under its new
            // name is not watched.
            _watchers.Remove(FilePath.FromAbsoluteOrRelativePath(e.OldFullPath));
            ((FileSystemWatcher) sender).EnableRaisingEvents = false;
            ((FileSystemWatcher) sender).Dispose();
        }

        public bool IsWatching(FilePath path)
        {
            // Turns false after Reset, RemoveFileFromWatch, or a delete or rename notification.
            return _watchers.ContainsKey(path);
        }
    }
}
