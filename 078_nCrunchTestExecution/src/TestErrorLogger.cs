/*
 * Keeps every exception it is given in an in-memory list, in arrival order, and also writes each
 * exception's full text to the shared Logger.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.Logging;

namespace nCrunch.TestExecution
{
    public class TestErrorLogger : ITestErrorLogger
    {
        private IList<Exception> _loggedExceptions = new List<Exception>();

        public void LogException(Exception ex)
        {
            _loggedExceptions.Add(ex);
            Logger.LogLine(ex.ToString());
        }

        public IList<Exception> LoggedExceptions => _loggedExceptions;
    }
}
