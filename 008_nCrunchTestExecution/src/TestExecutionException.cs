/*
 * An exception type that only passes a message string to its base Exception.
 */
using System;

namespace nCrunch.TestExecution
{
	public class TestExecutionException : Exception
	{
		public TestExecutionException (string message)
			: base (message)
		{
		}
	}
}
