/*
 * Immutable record of one assertion outcome: its result type, message, stack trace and exception
 * message, all set once by the constructor.
 */
namespace nCrunch.Module.NUnit3.Integration
{
	public class NUnit3AssertionResult
	{
		public NUnit3AssertionResult(string resultType, string message, string stackTrace, string exceptionMessage)
		{
			ResultType = resultType;
			Message = message;
			StackTrace = stackTrace;
			ExceptionMessage = exceptionMessage;
		}

		public string ResultType { get; private set; }
		public string Message { get; private set; }
		public string StackTrace { get; private set; }
		public string ExceptionMessage { get; private set; }
	}
}
