/*
 * Turns each logged data chunk into per-line TeamCity log messages and queues them on the shared
 * TeamCityAsyncReporter, which must be registered in the ServiceLocator before this listener is
 * built.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Logging;

namespace NCrunch.Console
{
    public class TeamCityLogListener : ISharedMemoryLogListener
    {
        private readonly TeamCityAsyncReporter _teamCityAsyncReporter;

        public TeamCityLogListener()
        {
            _teamCityAsyncReporter = ServiceLocator.Get<TeamCityAsyncReporter>();
        }

        public void DataLogged(LogDataChunk chunk)
        {
            // Empty entries are removed, so blank lines are never sent. Each line keeps the
            // chunk's timestamp, thread name, thread id and verbosity.
            var loggedMessages = chunk.GetMessageString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var loggedMessage in loggedMessages)
            {
                var teamCityLogMessage = new TeamCityLogMessage
                {
                    DateTimeOffset = new DateTimeOffset(chunk.GetLogDateTime()),
                    Line = loggedMessage,
                    ThreadName = chunk.GetThreadNameString(),
                    ManagedThreadId = chunk.ThreadId,
                    Verbosity = chunk.Verbosity
                };
                _teamCityAsyncReporter.LogLine(teamCityLogMessage);
            }
        }
    }
}
