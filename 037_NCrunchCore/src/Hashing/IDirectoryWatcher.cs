/*
 * Starts watching a directory and reports file changes through the given
 * DirectoryWatcher.FileChangedHandler.
 */
using nCrunch.Common.IO;

namespace nCrunch.Core.Hashing
{
    public interface IDirectoryWatcher
    {
        void StartWatching(DirectoryPath directoryToWatch, DirectoryWatcher.FileChangedHandler fileChangedHandler);
    }
}
