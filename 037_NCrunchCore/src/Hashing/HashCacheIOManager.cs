using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Core.WorkspaceManagement;

namespace nCrunch.Core.Hashing
{
    /// <summary>
    /// Keeps the file hash cache in one binary file: in the given directory (a grid node keeps it
    /// with its snapshots), or else under the workspace base path.
    /// </summary>
    public class HashCacheIOManager : IHashCacheIOManager
    {
        private const string _cacheFileName = "HashCache.bin";
        private readonly DirectoryPath _storageDirectory;
        private readonly BinarySerializer _serializer = new BinarySerializer(typeof(Dictionary<FilePath, CachedHash>));

        public HashCacheIOManager(DirectoryPath storageDirectory = null)
        {
            _storageDirectory = storageDirectory;
        }

        private FilePath getCacheFile()
        {
            return (_storageDirectory ?? ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePath()).GetFile(_cacheFileName);
        }

        public void SaveHashCacheEntries(IDictionary<FilePath, CachedHash> hashCacheEntries)
        {
            var cacheFile = getCacheFile();
            cacheFile.Directory.EnsureExists();
            cacheFile.WriteContent(_serializer.GetSerializedData(new Dictionary<FilePath, CachedHash>(hashCacheEntries)));
        }

        /// <summary>
        /// Null when nothing has been saved yet.
        /// </summary>
        public IDictionary<FilePath, CachedHash> LoadHashCacheEntries()
        {
            var cacheFile = getCacheFile();
            if (!cacheFile.Exists())
                return null;

            return _serializer.Deserialize<Dictionary<FilePath, CachedHash>>(cacheFile.ReadContentAsBinary());
        }
    }
}
