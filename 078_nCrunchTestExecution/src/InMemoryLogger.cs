/*
 * Collects log lines in an in-memory string buffer so test-execution code can read or reset the
 * accumulated text. Overloads without a level forward at Minimal, and the formatted overloads run
 * string.Format before reaching the core LogLine, which adds a time and thread stamp. LogBareLine
 * appends text unchanged. Appends and reads lock the buffer.
 */
using System;
using System.Text;
using System.Threading;
using nCrunch.Common.Logging;

namespace nCrunch.TestExecution
{
    public class InMemoryLogger : ITestLogger, ILogger
    {
        public InMemoryLogger()
        {
            this.Verbosity = LogVerbosity.Traffic;
        }

        private StringBuilder _sb = new StringBuilder();

        public LogVerbosity Verbosity { get; set; }
        public System.IO.TextWriter ConsoleOutputStream { get; set; }

        public void LogLine(LogVerbosity verbosity, string line)
        {
            // Entries whose level compares below the Verbosity property are dropped; the
            // constructor sets that threshold to Traffic.
            if (verbosity >= Verbosity)
            {
                // An entry reads like "14:05:09.12 [7] - text". The FFFF specifier drops trailing
                // zero fraction digits, so the time's width varies.
                lock (_sb)
                    _sb.AppendFormat("{0} [{1}] - {2}{3}", DateTime.Now.ToString("HH:mm:ss.FFFF"), Thread.CurrentThread.ManagedThreadId, line, Environment.NewLine);
            }
        }

        public void LogLine(LogVerbosity verbosity, string formattedLine, params object[] parameters)
        {
            LogLine(verbosity, string.Format(formattedLine, parameters));
        }

        public void LogBareLine(LogVerbosity verbosity, string line)
        {
            if (verbosity >= Verbosity)
            {
                lock (_sb)
                    _sb.AppendFormat("{0}{1}", line, Environment.NewLine);
            }
        }

        public void LogLine(string line)
        {
            LogLine(LogVerbosity.Minimal, line);
        }

        public void LogLine(string formattedLine, params object[] parameters)
        {
            LogLine(LogVerbosity.Minimal, formattedLine, parameters);
        }

        public void LogBareLine(string line)
        {
            LogBareLine(LogVerbosity.Minimal, line);
        }

        public void GoDeaf()
        {
        }

        public string GetLoggedData()
        {
            lock (_sb)
                return _sb.ToString();
        }

        public void ClearLoggedData()
        {
            _sb = new StringBuilder();
        }
    }
}
