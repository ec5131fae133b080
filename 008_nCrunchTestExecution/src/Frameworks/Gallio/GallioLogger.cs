/*
 * Adapts Gallio's logging interface to the logger taken from the ServiceLocator. Each Gallio
 * severity is turned into a verbosity, and every message is written with one LogLine call.
 */
using System;
using Gallio.Runtime.Logging;
using nCrunch.Common;
using Gallio.Common.Diagnostics;

namespace nCrunch.TestExecution.Frameworks.Gallio
{
    public class GallioLogger : global::Gallio.Runtime.Logging.ILogger
    {
        private nCrunch.Common.ILogger _logger;
        public GallioLogger()
        {
            _logger = ServiceLocator.Get<nCrunch.Common.ILogger>();
        }

        /// <summary>
        /// Debug maps to Info; Important, Warning and Error all map to Diagnostic; Info and any
        /// unlisted severity fall through to Trace.
        /// </summary>
        private LogVerbosity ConvertSeverity(LogSeverity severity)
        {
            switch (severity)
            {
                case LogSeverity.Debug:
                    return LogVerbosity.Info;

                case LogSeverity.Important:
                case LogSeverity.Warning:
                case LogSeverity.Error:
                    return LogVerbosity.Diagnostic;

                case LogSeverity.Info:
                default:
                    return LogVerbosity.Trace;
            }
        }

        public void Log(LogSeverity severity, string message)
        {
            _logger.LogLine(ConvertSeverity(severity), message);
        }

        public void Log(LogSeverity severity, string message, Exception exception)
        {
            // The exception's text is appended after a newline, so the message and the exception
            // go out in a single LogLine call.
            _logger.LogLine(ConvertSeverity(severity), message + Environment.NewLine + exception);
        }

        public void Log(LogSeverity severity, string message, ExceptionData exceptionData)
        {
            _logger.LogLine(ConvertSeverity(severity), message + Environment.NewLine + exceptionData);
        }
    }
}
