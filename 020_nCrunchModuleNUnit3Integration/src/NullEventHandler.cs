/*
 * Callback handler that ignores every NUnit event and returns a null result.
 */
namespace nCrunch.Module.NUnit3.Integration
{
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
