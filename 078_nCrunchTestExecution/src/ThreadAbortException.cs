/*
 * A plain exception type declared in this namespace, carrying no message or data.
 */
using System;

namespace nCrunch.TestExecution
{
    public class ThreadAbortException : Exception
    {
        public ThreadAbortException()
        {
        }
    }
}
