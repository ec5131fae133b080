/*
 * Caches file hashes and sizes by path. The cached size is nullable, entries can be deleted per
 * file or per directory, and a changed file's hash can be updated.
 */
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Core.Hashing
{
    public interface IHashCache
    {
        Hash GetHashForFile(FilePath file);
        long? GetCachedSizeOfFile(FilePath file);
        void Delete(FilePath file);
        void Delete(DirectoryPath directory);
        void UpdateFileHash(FilePath changedFile);
    }
}
