/*
 * Contract for logging exceptions and exposing the logged ones as a list.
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
