/*
 * Carries a process launch failure together with the output text gathered from the process, and
 * reports both through ToString.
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

        public override string ToString()
        {
            // The inner failure comes first, then the process output after a blank line.
            return "The NCrunch task process failed to correctly initialise with the following exception: " + _failureException + "\r\n\r\nThe trace output for the process is as follows: \r\n" + _processOutputText;
        }
    }
}
