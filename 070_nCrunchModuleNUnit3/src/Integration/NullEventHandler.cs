/*
 * Callback handler that ignores every event and always returns null as its result.
 */
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.NUnit3.Integration
{
	[Isolated(IsolationMode.IsolatedInDotNetClassic)]
	public class NullEventHandler : INUnit3CallbackHandler
	{
		public void RaiseCallbackEvent(string eventArgument)
		{
		}

		public string GetCallbackResult()
		{
			return null;
		}
	}
}
