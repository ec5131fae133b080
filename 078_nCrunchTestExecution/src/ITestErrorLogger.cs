/*
 * Declares a logger that collects exceptions and exposes those logged so far.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.TestExecution
{
    public interface ITestErrorLogger
    {
        void LogException(Exception ex);
        IList<Exception> LoggedExceptions { get; }
    }
}
