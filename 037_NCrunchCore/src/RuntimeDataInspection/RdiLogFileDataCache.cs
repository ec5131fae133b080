/*
 * Reads whole log data files named prefix plus container number plus ".bin", and keeps their bytes
 * in a cache keyed by container number. The constructor sets how many files the cache holds from
 * the size of file 1 alone. Example: a 10,000,000 byte budget and a 2,000,000 byte first file give
 * 5 entries. A first file at or above the budget gives 1 entry, and an empty or missing first file
 * gives 50.
 */
using nCrunch.Common.IO;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiLogFileDataCache
    {
        private readonly uint _totalCacheSize;
        private readonly LightweightCache<int, byte[]> _logFileDataCache;
        private readonly DirectoryPath _logDirectory;

        private readonly string _filePrefix;

        public RdiLogFileDataCache(DirectoryPath logDirectory, string filePrefix, int totalCacheSize)
        {
            _logDirectory = logDirectory;
            _filePrefix = filePrefix;
            _totalCacheSize = (uint) totalCacheSize;
            
            var firstFile = getLogDataFile(1);
            if (firstFile.Exists())
            {
                var firstFileSize = firstFile.GetSize();
                if (firstFileSize == 0)
                    _logFileDataCache = new LightweightCache<int, byte[]>(50);
                else if (firstFileSize >= _totalCacheSize)
                    _logFileDataCache = new LightweightCache<int, byte[]>(1);
                else
                    _logFileDataCache = new LightweightCache<int, byte[]>(_totalCacheSize / (uint)firstFileSize);
            }
            else
            {
                _logFileDataCache = new LightweightCache<int, byte[]>(50);
            }
        }

        private FilePath getLogDataFile(int containerFileNumber) => 
            _logDirectory.GetFile(_filePrefix + containerFileNumber + ".bin");

        /// <summary>
        /// A null from the cache is treated as a miss, so the file is read from disk, stored and
        /// returned. A missing file returns null and stores nothing, so the next call checks the
        /// disk again.
        /// </summary>
        public byte[] TryReadLogFileData(int containerFileNumber)
        {
            var data = _logFileDataCache.TryGetCachedValue(containerFileNumber);

            if (data == null)
            {
                var logFile = getLogDataFile(containerFileNumber);
                if (!logFile.Exists())
                    return null;
                
                data = logFile.ReadContentAsBinary(false);
                _logFileDataCache.StoreCachedValue(containerFileNumber, data);
                return data;
            }
            
            return data;
        }
    }
}
