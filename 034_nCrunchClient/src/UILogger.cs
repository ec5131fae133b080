/*
 * Extends CoreLogger for the UI. On construction it subscribes to engine log events and writes
 * each received line with an "ENGINE: " prefix through LogBareLine. Its own verbose data below the
 * configured LogVerbosity is dropped before reaching the base logger.
 */
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client
{
    public class UILogger : CoreLogger
    {
        public UILogger()
        {
            EventRouter.SubscribeTo<EngineLogLineWrittenEvent>(ReceiveLoggedData);
        }

        protected override void logVerboseData(string data, LogVerbosity verbosity)
        {
            // A lower verbosity than the configured level returns here, so the base logger never
            // sees it.
            if(verbosity < LogVerbosity)
                return;

            base.logVerboseData(data, verbosity);
        }

        private void ReceiveLoggedData(EngineLogLineWrittenEvent o)
        {
            LogBareLine(o.Verbosity, "ENGINE: " + o.LogLine);
        }
    }
}
