/*
 * Sends log lines to one process-wide target, except on threads marked by MarkUIThread, whose
 * lines are queued on that thread's own message pump. Every overload ends in LogLine(verbosity,
 * line), and off such threads lines are dropped while no target is set.
 */
using System;

namespace nCrunch.Common.Logging
{
    public static class Logger
    {
        private static ILogTarget _logTarget;

        /// <summary>
        /// ThreadStatic, so only the thread that called MarkUIThread has a pump; other threads see
        /// null.
        /// </summary>
        [ThreadStatic]
        private static LogMessagePump _logMessagePump;

        public static bool IsInitialised
        {
            get { return _logTarget != null; }
        }

        /// <summary>
        /// Passing null, the default, leaves IsInitialised false.
        /// </summary>
        public static void Initialise(ILogTarget logTarget = null)
        {
            _logTarget = logTarget;
        }

        public static void MarkUIThread()
        {
            _logMessagePump = new LogMessagePump();
        }

        /// <summary>
        /// Does nothing but stop the logging
        /// </summary>
        public static void StopLogging()
        {
            _logTarget = null;
        }

        public static void LogLine(LogVerbosity verbosity, string line)
        {
            if (_logMessagePump != null)
            { 
                _logMessagePump.QueueMessage(verbosity, line);
                return;
            }

            _logTarget?.Write(verbosity, line);
        }

        public static void LogLine(LogVerbosity verbosity, string formattedLine, params object[] parameters)
        {
            // string.Format throws FormatException on a bad format string or too few parameters,
            // before anything is logged.
            LogLine(verbosity, string.Format(formattedLine, parameters));
        }

        public static void LogBareLine(LogVerbosity verbosity, string line)
        {
            LogLine(verbosity, line);
        }

        public static void LogLine(string line)
        {
            LogLine(LogVerbosity.Medium, line);
        }

        public static void LogLine(string formattedLine, params object[] parameters)
        {
            LogLine(LogVerbosity.Medium, string.Format(formattedLine, parameters));
        }

        public static void LogBareLine(string line)
        {
        }
    }
}
