/*
 * Exception for a task process that failed to initialise, carrying the underlying exception and
 * the process's captured trace output.
 */
using System;

namespace nCrunch.Core.ProcessManagement
{
    public class ProcessLoadFailureException : Exception
    {
        private Exception _failureException;
        private string _processOutputText;

        public ProcessLoadFailureException(Exception failureException, string processOutputText)
        {
            _failureException = failureException;
            _processOutputText = processOutputText;
        }

        /// <summary>
        /// Only ToString combines both values; Message is not overridden.
        /// </summary>
        public override string ToString()
        {
            return "The NCrunch task process failed to correctly initialise with the following exception: " + _failureException + "\r\n\r\nThe trace output for the process is as follows: \r\n" + _processOutputText;
        }
    }
}
