/*
 * Holds the logging context for each thread, a thread name and a task log id used in log prefixes,
 * plus a process-wide id override and a verbosity gate for detailed lines.
 */
using System;

namespace nCrunch.Common.Logging
{
    public static class LoggingHelper
    {
        [ThreadStatic]
        public static string CustomThreadName;

        [ThreadStatic] 
        private static TaskLogId? _taskLogId;

        private static TaskLogId? _processTaskLogId;

        public static void ForceLogIdForEntireProcess(TaskLogId taskLogId)
        {
            _processTaskLogId = taskLogId;
        }

        public static TaskLogId TaskLogId
        {
            // A forced process-wide id wins over the thread's own, then Empty.
            get { return _processTaskLogId ?? _taskLogId ?? TaskLogId.Empty; }
            set { _taskLogId = value; }
        }

        public static LogVerbosity ContextualVerbosity { get; set; }

        public static void LogDetailedLine(string line)
        {
            if (ContextualVerbosity == LogVerbosity.Detailed)
            {
                Logger.LogLine(line);
            }
        }
    }
}
