/*
 * Watches a directory tree with a FileSystemWatcher and passes the full path of every changed,
 * created, deleted or renamed entry to one handler as a FilePath. An instance watches at most one
 * directory: it is started once and released through Dispose.
 */
using System;
using System.IO;
using nCrunch.Common.IO;

namespace nCrunch.Core.Hashing
{
    public class DirectoryWatcher : IDisposable, IDirectoryWatcher
    {
        public delegate void FileChangedHandler(FilePath changedFile);

        private FileSystemWatcher _watcher;
        private FileChangedHandler _fileChangedHandler;

        public void StartWatching(DirectoryPath directoryToWatch, FileChangedHandler fileChangedHandler)
        {
            // A second call throws, even after Dispose, because the field is never reset.
            if (_watcher != null) 
                throw new Exception("Already watching");

            // Stored before the watcher is created, so the handler is in place before any event
            // can arrive.
            _fileChangedHandler = fileChangedHandler;
            _watcher = new FileSystemWatcher(directoryToWatch.AbsolutePath)
            {
                IncludeSubdirectories = true, 
                InternalBufferSize = 20000, 
                EnableRaisingEvents = true
            };
            
            _watcher.Changed += fileChanged;
            _watcher.Created += fileChanged;
            _watcher.Deleted += fileChanged;
            _watcher.Renamed += fileChanged;
        }

        private void fileChanged(object sender, FileSystemEventArgs e)
        {
            // Runs on the watcher's thread; for renames both the old and the new name are reported.
            if (e is RenamedEventArgs renamed)
                _fileChangedHandler(FilePath.FromAbsolutePath(renamed.OldFullPath));
            _fileChangedHandler(FilePath.FromAbsolutePath(e.FullPath));
        }

        public void Dispose()
        {
            _watcher?.Dispose();
        }
    }
}
