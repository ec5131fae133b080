/*
 * Publishes each written log line, with its verbosity, as an EngineLogLineWrittenEvent that
 * UILogger subscribes to.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common;

namespace nCrunch.Client
{
    public class EventPublishingLogWriter: ILogWriter
    {
        public void WriteLine(string line, LogVerbosity verbosity)
        {
            EventRouter.Publish(new EngineLogLineWrittenEvent(line, verbosity));
        }
    }
}
