/*
 * Contract for reporting an exception, optionally labelled with its source, or a plain message;
 * both default to UnexpectedException.
 */
using System;

namespace nCrunch.Common
{
    public interface IErrorHandler
    {
        void LogException(Exception exception, ErrorCategory category = ErrorCategory.UnexpectedException, string exceptionSource = null);

        void LogError(string message, ErrorCategory category = ErrorCategory.UnexpectedException);
    }
}
