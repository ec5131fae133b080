/*
 * Thrown by TestExecutionMonitor when start and stop monitoring calls arrive out of order.
 */
using System;

namespace nCrunch.TestExecution
{
    public class TestExecutionException : Exception
    {
        #region Constructors
        public TestExecutionException(string message) : base(message)
        { }
        #endregion
    }
}
