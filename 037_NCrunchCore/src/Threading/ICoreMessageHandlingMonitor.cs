/*
 * Hooks called before and after a pending dispatcher message is dispatched.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.Threading
{
    public interface ICoreMessageHandlingMonitor
    {
        void BeforeDispatch(PendingDispatcherMessage message);
        void AfterDispatch(PendingDispatcherMessage message);
    }
}
