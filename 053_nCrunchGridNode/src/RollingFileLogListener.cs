/*
 * Appends each logged chunk to a text file, starting a new timestamped file once the current one
 * reaches the size limit. Files go in the log directory configured at construction, or in a folder
 * under local application data when none is set. handleLoggedChunk asks getLogFilePath for a path
 * on every chunk, and that method keeps the current file and directory between calls.
 */
using System;
using System.IO;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Logging;
using nCrunch.Core.Settings;

namespace nCrunch.GridNode
{
    public class RollingFileLogListener : CoreLogListener
    {
        /// <summary>
        /// Size is checked before each write, so a file can exceed this by up to one chunk.
        /// </summary>
        private const int _maxFileSize = 500000;
        private FilePath _currentLogFile;
        private DirectoryPath _existingOutputDirectory;
        private readonly DirectoryPath _configuredLogOutputDirectory;
        private readonly DirectoryPath _defaultLogOutputDirectory = DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.LocalApplicationData).GetDirectory("NCrunch\\Logs");

        public RollingFileLogListener()
        {
            _configuredLogOutputDirectory = ServiceLocator.Get<GridNodeSettings>().LogOutputDirectory.Get();
        }

        private FilePath getLogFilePath()
        {
            if (_currentLogFile != null && _currentLogFile.GetSize() < _maxFileSize)
                return _currentLogFile;

            var expectedOutputDirectory = _configuredLogOutputDirectory ?? _defaultLogOutputDirectory;

            if (_existingOutputDirectory == null || _existingOutputDirectory != expectedOutputDirectory)
            {
                _existingOutputDirectory = expectedOutputDirectory;
                _existingOutputDirectory.EnsureExists();
                // Dropping the file forces a new one in the newly ensured directory.
                _currentLogFile = null;
            }

            if (_currentLogFile == null || _currentLogFile.GetSize() >= _maxFileSize)
                _currentLogFile = _existingOutputDirectory.GetFile($"NODE {DateTime.Now:yyyy-MM-dd HH-mm-ss.FFFF}.txt", false);
            return _currentLogFile;
        }

        protected override void handleLoggedChunk(LogDataChunk chunk)
        {
            // Append mode with per-chunk open and close keeps no file handle open between writes.
            using (var writer = new StreamWriter(getLogFilePath().ToString(), true))
                writer.Write(chunk.ToString());
        }
    }
}
