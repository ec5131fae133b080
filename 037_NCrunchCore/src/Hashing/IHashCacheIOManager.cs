/*
 * Persists hash cache entries as a dictionary of CachedHash values keyed by path, saving the whole
 * dictionary and loading it back.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;

namespace nCrunch.Core.Hashing
{
    public interface IHashCacheIOManager
    {
        void SaveHashCacheEntries(IDictionary<FilePath, CachedHash> hashCacheEntries);
        IDictionary<FilePath, CachedHash> LoadHashCacheEntries();
    }
}
