/*
 * Contract for a handler that receives NUnit callback text as one string.
 */
namespace nCrunch.Module.NUnit3.Integration
{
	public interface INUnit3CallbackHandler
	{
		void RaiseCallbackEvent(string eventArgument);
	}
}
