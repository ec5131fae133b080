/*
 * Routes Gallio's runtime log messages into NCrunch's logger and translates severity into
 * verbosity. Exceptions and exception data are appended on a new line after the message.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Logging;
using Gallio.Common.Diagnostics;
using Gallio.Runtime.Logging;
using ILogger = Gallio.Runtime.Logging.ILogger;

namespace nCrunch.Module.Gallio.Integration
{
    public class GallioLogger : ILogger
    {
        /// <summary>
        /// Debug maps to Highest, and Important, Warning and Error map to Medium; any other
        /// severity maps to High.
        /// </summary>
        private LogVerbosity mapVerbosity(LogSeverity severity)
        {
            switch (severity)
            {
                case LogSeverity.Debug:
                    return LogVerbosity.Highest;

                case LogSeverity.Important:
                case LogSeverity.Warning:
                case LogSeverity.Error:
                    return LogVerbosity.Medium;

                default:
                    return LogVerbosity.High;
            }
        }

        public void Log(LogSeverity severity, string message)
        {
            Logger.LogLine(mapVerbosity(severity), message);
        }
        
        public void Log(LogSeverity severity, string message, Exception exception)
        {
            Logger.LogLine(mapVerbosity(severity), message + Environment.NewLine + exception);
        }

        public void Log(LogSeverity severity, string message, ExceptionData exceptionData)
        {
            Logger.LogLine(mapVerbosity(severity), message + Environment.NewLine + exceptionData);
        }
    }
}
