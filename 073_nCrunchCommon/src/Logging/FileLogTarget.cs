using System;
using System.IO;
using System.Threading;

namespace nCrunch.Common.Logging
{
    /// <summary>
    /// Appends to the file; the writer flushes after every write, so no buffered output is lost,
    /// and nothing here closes it.
    /// </summary>
    public class FileLogTarget : ILogTarget, ISharedMemoryLogListener
    {
        private StreamWriter _streamWriter;

        public FileLogTarget(string fileName)
        {
            _streamWriter = File.AppendText(fileName);
            _streamWriter.AutoFlush = true;
        }

        public void DataLogged(LogDataChunk chunk)
        {
            _streamWriter.Write(chunk.ToString());
        }

        public void Write(LogVerbosity verbosity, string value)
        {
            // Same line prefix as the console target so both outputs read alike.
            _streamWriter.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss.FFFF") + "-" + (LoggingHelper.CustomThreadName ?? "?") + "-" + Thread.CurrentThread.ManagedThreadId + ":" + LoggingHelper.TaskLogId + "] " + value);
        }
    }
}
