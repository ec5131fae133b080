/*
 * Declares a single callback entry point that receives its event argument as a string.
 */
namespace nCrunch.Module.NUnit3.Integration
{
	public interface INUnit3CallbackHandler
	{
		void RaiseCallbackEvent(string eventArgument);
	}
}
