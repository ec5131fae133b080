/*
 * Writes the text of each logged chunk to one log file, which is opened at construction and kept
 * open until Dispose.
 */
using System.IO;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;

namespace nCrunch.Core.Logging
{
    public class CoreFileLogListener : CoreLogListener
    {
        private readonly StreamWriter _file;

        public CoreFileLogListener(FilePath logFilePath)
        {
            // The directory is created first so that the StreamWriter can open a path whose
            // folders do not exist yet.
            logFilePath.Directory.EnsureExists();
            _file = new StreamWriter(logFilePath.AbsolutePath);
        }

        protected override void handleLoggedChunk(LogDataChunk chunk)
        {
            _file.Write(chunk.ToString());
        }

        public void Dispose()
        {
            _file.Dispose();
        }
    }
}
