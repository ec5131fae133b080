/*
 * Wraps one engine log line and its verbosity as a shared event, so it can travel through the
 * event router; it reports false for LogDispatchMessages and gives no summary.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;

namespace nCrunch.Client
{
    public class EngineLogLineWrittenEvent : SharedEvent
    {
        public EngineLogLineWrittenEvent(string line, LogVerbosity verbosity)
        {
            LogLine = line;
            Verbosity = verbosity;
        }

        public LogVerbosity Verbosity { get; private set; }
        public string LogLine { get; private set; }

        public override bool LogDispatchMessages => false;

        protected override string GetEventSummary()
        {
            // No summary text is supplied for this event.
            return null;
        }
    }
}
