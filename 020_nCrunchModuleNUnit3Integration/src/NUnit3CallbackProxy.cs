/*
 * Adapter that forwards each NUnit callback string to the wrapped handler; it always returns null
 * as the callback result and keeps no state.
 */
namespace nCrunch.Module.NUnit3.Integration
{
    public class NUnit3CallbackProxy
    {
        private INUnit3CallbackHandler _callbackHandler;

        public NUnit3CallbackProxy(INUnit3CallbackHandler callbackHandler)
        {
            _callbackHandler = callbackHandler;
        }

        public string GetCallbackResult()
        {
            return null;
        }

        public void RaiseCallbackEvent(string eventArgument)
        {
            _callbackHandler.RaiseCallbackEvent(eventArgument);
        }
    }
}
