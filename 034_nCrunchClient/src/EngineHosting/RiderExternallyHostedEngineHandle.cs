#if NCRUNCH1491_OR_GREATER
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.UI.EngineState;
using nCrunch.Core.Events;
using nCrunch.Common.EventPiping.PrimaryLane;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.EngineHosting
{
    public class RiderExternallyHostedEngineHandle : HostedEngineHandle
    {
        private IEventPreserializer eventPump;
        private readonly ProcessWatcher processWatcher;

        public RiderExternallyHostedEngineHandle(IHostedEngine engine, IEventPreserializer eventPump, int id) : base(engine)
        {
            this.eventPump = eventPump;
            processWatcher = new ProcessWatcher(id, () =>
            {
                EventRouter.Publish(new EngineStateNotificationEvent(PluginResources.EngineProcessTerminated, EngineStateNotificationEvent.Error));
                EventRouter.Publish(new EngineStateUpdatedEvent(EngineStateSummary.EngineTerminatedFailure));
                EventRouter.Publish(new EngineWorkCompletedEvent());
                EventRouter.Publish(new SystemDisabledEvent());
                EventRouter.Publish(new EngineDisabledEvent());
            });
        }
        
        public override void Dispose()
        {
            base.Dispose();
            processWatcher.Dispose();

            eventPump.Dispose();
            eventPump = null;
        }

        public override bool RequiresReinitialisationAfterDisabled => false;
    }
}
#endif
