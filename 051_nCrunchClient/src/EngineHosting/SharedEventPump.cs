/*
 * Joins two EventPumpLanes on one IPC name: a primary lane for events that are not express and an
 * express lane for those that are, chosen by each lane's predicate. On the engine side the primary
 * lane uses the shared-event worker, otherwise the posted-event worker; the express lane always
 * uses the express worker. Only the primary lane preserializes, and Dispose closes both lanes.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class SharedEventPump : IEventPreserializer
    {
        private readonly EventPumpLane _primaryLane;
        private readonly EventPumpLane _expressLane;

        public static void Start(string ipcName, bool isEnginePump, bool isRider)
        {
            new SharedEventPump(ipcName, isEnginePump, isRider);
        }

        /// <summary>
        /// A Rider pump (only RiderSharedEvents cross it); the engine's process is the local source of its events.
        /// </summary>
        public static void Start(string ipcName, bool eventRouterIsLocalSource)
        {
            Start(ipcName, eventRouterIsLocalSource, true);
        }

        /// <summary>
        /// The two-argument forms pass their flag as isEnginePump and always set isRider.
        /// </summary>
        public SharedEventPump(string ipcName, bool eventRouterIsLocalSource) : this(ipcName, eventRouterIsLocalSource, true)
        {
        }

        public SharedEventPump(string ipcName, bool isEnginePump, bool isRider)
        {
            _primaryLane = new EventPumpLane(ipcName, "Primary", isEnginePump ? EventSubscriptionThread.SharedEventWorker : EventSubscriptionThread.PostedEventWorker, isEnginePump, isRider, r => !r.IsExpressEvent);
            _expressLane = new EventPumpLane(ipcName, "Express", EventSubscriptionThread.ExpressWorker, isEnginePump, isRider, r => r.IsExpressEvent);
        }

        public SharedEvent PreserializeEventForPrimaryLane(SharedEvent e)
        {
            return _primaryLane.PreserializeEvent(e);
        }

        public void Dispose()
        {
            _primaryLane.Dispose();
            _expressLane.Dispose();
        }
    }
}
