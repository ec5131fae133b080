/*
 * Writes log output to the console writer captured at construction, either as pre-formatted
 * shared-memory chunks or as prefixed text lines.
 */
using System;
using System.IO;
using System.Threading;
using nCrunch.Common.Logging;

namespace nCrunch.Common.Logging
{
    public class ConsoleLogTarget : ILogTarget, ISharedMemoryLogListener
    {
        private TextWriter _out;

        public ConsoleLogTarget()
        {
            // Captured once, so a later Console.SetOut does not redirect this target.
            _out = Console.Out;
        }

        public void DataLogged(LogDataChunk chunk)
        {
            _out.Write(chunk.ToString());
        }

        public void Write(LogVerbosity verbosity, string value)
        {
            // Verbosity is ignored; the prefix holds local time, thread name or "?", managed
            // thread id and task log id.
            _out.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss.FFFF") + "-" + (LoggingHelper.CustomThreadName ?? "?") + "-" + Thread.CurrentThread.ManagedThreadId + ":" + LoggingHelper.TaskLogId + "] " + value);
        }
    }
}
