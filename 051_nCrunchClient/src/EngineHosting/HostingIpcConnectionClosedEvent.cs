/*
 * Data-less routed event; HostedEngine records its hosting IPC connection as closed on receiving
 * it.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class HostingIpcConnectionClosedEvent : RoutedEvent
    {
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
