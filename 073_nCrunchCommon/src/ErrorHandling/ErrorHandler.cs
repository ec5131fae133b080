using System;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;

namespace nCrunch.Common
{
    /// <summary>
    /// Writes errors to the log and, with RouteErrors set, also publishes each one as an ErrorEvent
    /// so the client can show it. Subclasses extend doLogError to keep errors for other uses.
    /// </summary>
    public class ErrorHandler : IErrorHandler
    {
        public bool RouteErrors { get; set; }

        /// <summary>
        /// Runs the action and reports any exception it throws through the registered handler
        /// instead of letting it escape; without a handler the exception goes to the console.
        /// </summary>
        public static void DoWithErrorHandling(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                var handler = ServiceLocator.TryGet<IErrorHandler>();
                if (handler != null)
                    handler.LogException(ex);
                else
                    Console.WriteLine(ex);
            }
        }

        public void LogException(Exception exception, ErrorCategory category = ErrorCategory.UnexpectedException, string exceptionSource = null)
        {
            var text = ExceptionTextExtractor.ExtractTextFromException(exception);
            if (exceptionSource != null)
                text = exceptionSource + ": " + text;

            doLogError(text, category);
        }

        public void LogError(string message, ErrorCategory category = ErrorCategory.UnexpectedException)
        {
            doLogError(message, category);
        }

        protected virtual void doLogError(string message, ErrorCategory category)
        {
            Logger.LogLine(LogVerbosity.Summary, ".ERROR (" + category + ") " + message);

            if (RouteErrors)
            {
                EventRouter.Publish(new ErrorEvent(new CapturedError
                {
                    Category = category,
                    Message = message,
                    Details = message
                }));
            }
        }
    }
}
