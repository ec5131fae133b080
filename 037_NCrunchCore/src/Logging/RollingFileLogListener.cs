/*
 * Appends each log chunk that passes the verbosity filter to a text file and starts a new file
 * once the current one reaches the size limit. File names combine the prefix, a timestamp and a
 * fresh GUID, so each roll creates a distinct file.
 */
using System;
using System.IO;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;

namespace nCrunch.Core.Logging
{
    public class RollingFileLogListener : CoreLogListener
    {
        private const int _maxFileSize = 500000;
        private readonly DirectoryPath _logOutputDirectory;
        private readonly string _fileNamePrefix;
        private FilePath _currentLogFile;

        public RollingFileLogListener(DirectoryPath logOutputDirectory, string fileNamePrefix)
        {
            _logOutputDirectory = logOutputDirectory ?? DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.LocalApplicationData).GetDirectory(@"NCrunch\Logs");
            _fileNamePrefix = fileNamePrefix;
        }

        private FilePath getLogFilePath()
        {
            // Size is checked before the write, so the last chunk can push a file past 500000. A
            // null current file on the first write also starts a new one.
            if (_currentLogFile != null && _currentLogFile.GetSize() < _maxFileSize)
                return _currentLogFile;

            _logOutputDirectory.EnsureExists();
            _currentLogFile = _logOutputDirectory.GetFile($"{_fileNamePrefix} {DateTime.Now:yyyy-MM-dd HH-mm-ss.FFFF} {Guid.NewGuid():N}.txt", false);
            return _currentLogFile;
        }

        protected override void handleLoggedChunk(LogDataChunk chunk)
        {
            // The file is reopened in append mode for each chunk and closed straight after the
            // write.
            using (var writer = new StreamWriter(getLogFilePath().AbsolutePath, true))
                writer.Write(chunk.ToString());
        }
    }
}
