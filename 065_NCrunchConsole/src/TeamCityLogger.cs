/*
 * Sends log text to a reporter fetched from the service locator as one message per non-empty line,
 * while a second method passes text straight to the base logger instead.
 */
using System;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.Logging;

namespace NCrunch.Console
{
    public class TeamCityLogger : CommonLogger
    {
        private readonly TeamCityAsyncReporter _teamCityAsyncReporter;

        public TeamCityLogger()
        {
            // Resolved once here and reused by every LogLine call.
            _teamCityAsyncReporter = ServiceLocator.Get<TeamCityAsyncReporter>();
        }

        public override void LogLine(LogVerbosity verbosity, string line)
        {
            // With RemoveEmptyEntries, "a\r\n\r\nb" on Windows yields two messages, and text made
            // only of newlines yields none.
            var lines = line.Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var x in lines)
            {
                _teamCityAsyncReporter.LogLine(new TeamCityLogMessage
                                               {
                                                   DateTimeOffset = DateTimeOffset.Now,
                                                   Line = x,
                                                   ThreadName = LoggingHelper.CustomThreadName ?? "?",
                                                   ManagedThreadId = Thread.CurrentThread.ManagedThreadId,
                                                   Verbosity = verbosity
                                               });
            }
        }

        public void WriteTeamCityFormattedLogLine(LogVerbosity verbosity, string message)
        {
            // Skips both the line split and the reporter, handing the message to the base class
            // unchanged.
            base.doLogLine(verbosity, message);
        }
    }
}
