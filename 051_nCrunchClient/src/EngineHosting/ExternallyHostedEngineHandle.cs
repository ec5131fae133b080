/*
 * An engine handle for an engine running in another process. It watches that process by id. When
 * the watcher calls back, it publishes the sequence that reports failure and drives the host and
 * coordinator through a disable. Disposal also releases the watcher and the event pump, and it
 * always requires reinitialisation after disable.
 */
using nCrunch.Client.Model;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.UI.EngineState;
using nCrunch.Core.Events;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class ExternallyHostedEngineHandle : HostedEngineHandle
    {
        private IEventPreserializer _eventPump;
        private readonly ProcessWatcher _watcher;

        public ExternallyHostedEngineHandle(IHostedEngine engine, IEventPreserializer eventPump, int id) : base(engine)
        {
            _eventPump = eventPump;
            _watcher = new ProcessWatcher(id, handleSuddenTerminationOfEngineProcess);
        }

        private void handleSuddenTerminationOfEngineProcess()
        {
            EventRouter.Publish(new EngineStateNotificationEvent("The NCrunch engine process was unexpectedly terminated. Re-enable the engine to continue.", EngineStateNotificationEvent.Error));
            EventRouter.Publish(new EngineStateUpdatedEvent(EngineStateSummary.EngineTerminatedFailure));
            // Signals work completed so that any WaitForEngineToFinish caller is released.
            EventRouter.Publish(new EngineWorkCompletedEvent());
            EventRouter.Publish(new SystemDisabledEvent());
            // Published last, so EngineHost disposes this handle only after the system disable has
            // gone out.
            EventRouter.Publish(new EngineDisabledEvent());
        }

        public override void Dispose()
        {
            base.Dispose();
           _watcher.Dispose();
            _eventPump.Dispose();
            _eventPump = null;
        }

        /// <summary>
        /// Makes EngineHost dispose this handle on disable and build a new one on the next enable.
        /// </summary>
        public override bool RequiresReinitialisationAfterDisabled => true;
    }
}
