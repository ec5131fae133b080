/*
 * One log line with the thread and verbosity data that TeamCityAsyncReporter uses to filter it and
 * to prefix it with the thread name and id.
 */
using System;
using nCrunch.Common.Logging;

namespace NCrunch.Console
{
    public class TeamCityLogMessage
    {
        public string Line { get; set; }
        public DateTimeOffset DateTimeOffset { get; set; }
        public string ThreadName { get; set; }
        public int ManagedThreadId { get; set; }
        public LogVerbosity Verbosity { get; set; }
    }
}
