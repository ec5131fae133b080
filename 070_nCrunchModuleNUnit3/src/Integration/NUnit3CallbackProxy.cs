/*
 * Forwards each callback event string to the wrapped handler. GetCallbackResult always returns
 * null, so no result is ever passed back.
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
