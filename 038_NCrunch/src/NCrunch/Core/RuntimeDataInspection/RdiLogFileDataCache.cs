/*
 * Reads numbered binary container files named prefix plus number plus ".bin" and keeps their whole
 * contents in a LightweightCache keyed by container number. The constructor picks the count passed
 * to the cache from the size of container file 1 compared with the byte budget it is given.
 */
using nCrunch.Common.IO;
using nCrunch.TestRuntime;

namespace nCrunch.Core.RuntimeDataInspection
{
  public class RdiLogFileDataCache
  {
    private uint            _totalCacheSize;
    private LightweightCache<int, byte[]>   _logFileDataCache;
    private DirectoryPath   _logDirectory;
    private string          _filePrefix;

    public RdiLogFileDataCache(DirectoryPath logDirectory, string filePrefix, int totalCacheSize)
    {
      _logDirectory = logDirectory;
      _filePrefix = filePrefix;
      _totalCacheSize = (uint) totalCacheSize;

      // File 1 is the only file measured, and its size serves as the estimate for every container.
      var logFile = getLogDataFile(1);
      if (logFile.Exists())
      {
        var fileSize = logFile.GetSize();
        // A zero-length file would make the division below divide by zero, so it falls back to 50,
        // the same value used when the file is missing.
        if (fileSize == 0)
          _logFileDataCache = new LightweightCache<int, byte[]>(50);
        else if (fileSize >= _totalCacheSize)
          _logFileDataCache = new LightweightCache<int, byte[]>(1);
        else
          _logFileDataCache = new LightweightCache<int, byte[]>(_totalCacheSize / (uint) fileSize);
      }
      else
        _logFileDataCache = new LightweightCache<int, byte[]>(50);
    }

    private FilePath getLogDataFile(int containerFileNumber)
    {
      return _logDirectory.GetFile(_filePrefix + containerFileNumber + ".bin", addExtensionIfRequired: false);
    }

    /// <summary>
    /// Returns null when the container is neither cached nor on disk. On a cache miss the whole
    /// file is read and stored under its number before it is returned.
    /// </summary>
    public byte[] TryReadLogFileData(int containerFileNumber)
    {
      var content = _logFileDataCache.TryGetCachedValue(containerFileNumber);
      if (content == null)
      {
        var file = getLogDataFile(containerFileNumber);
        if (!file.Exists())
          return null;

        content = file.ReadContentAsBinary();

        _logFileDataCache.StoreCachedValue(containerFileNumber, content);
        return content;
      }

      return content;
    }
  }
}
