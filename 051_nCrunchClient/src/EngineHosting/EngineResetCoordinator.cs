/*
 * Tracks system and engine enabled state from routed events. It turns reset and start requests
 * into a disable followed by a queued enable. The queued event waits in _queuedEnableEvent until
 * the next EngineDisabledEvent, then is published through the core action queue. This keeps a new
 * enable from reaching the engine before the current one has reported itself disabled.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using nCrunch.Client.Model.ModelEvents;

namespace nCrunch.Client.EngineHosting
{
    public class EngineResetCoordinator : IEngineResetCoordinator
    {
        private bool _systemIsEnabled;
        private bool _engineIsEnabled;
        private SystemEnableData _systemEnableData;
        private RoutedEvent _queuedEnableEvent;

        public EngineResetCoordinator()
        {
            EventRouter.SubscribeTo<SystemEnabledEvent>(systemEnabled);
            EventRouter.SubscribeTo<SystemDisabledEvent>(e => { _systemIsEnabled = false; });
            // Both kinds of reset request route to ResetEngine, which does nothing unless the
            // system is currently enabled.
            EventRouter.SubscribeTo<SystemResetRequiredEvent>(e => ResetEngine(), default, null, 1000);
            EventRouter.SubscribeTo<ExternalSystemResetRequiredEvent>(e => ResetEngine(), default, null, 1000);
            EventRouter.SubscribeTo<EngineDisabledEvent>(engineDisabled);
            EventRouter.SubscribeTo<IdeRestartRequiredEvent>(restartRequired);

        }

        private void restartRequired(IdeRestartRequiredEvent e)
        {
            EventRouter.Publish(new SystemDisabledEvent());
        }

        private void systemEnabled(SystemEnabledEvent e)
        {
            _systemIsEnabled = true;
            _engineIsEnabled = true;
            _systemEnableData = e.EnableData;
        }

        public void ResetEngine()
        {
            if (!_systemIsEnabled)
                return;

            EventRouter.Publish(new SystemDisabledEvent());
            // Replays the last SystemEnableData, so the restarted engine is enabled with the same
            // settings.
            _queuedEnableEvent = new SystemEnabledEvent(_systemEnableData);
        }

        public void AttemptToStartEngine()
        {
            // While the engine is still enabled, a start attempt waits for it to disable instead
            // of publishing now. This replaces any enable queued by a reset.
            if (_engineIsEnabled)
            {
                _queuedEnableEvent = new SystemEnableAttemptedEvent();
                return;
            }

            EventRouter.Publish(new SystemEnableAttemptedEvent());
        }

        private void engineDisabled(EngineDisabledEvent e)
        {
            _engineIsEnabled = false;

            if (_queuedEnableEvent == null)
                return;

            // Copied to a local before the field is cleared, so the queued lambda still publishes
            // the captured event.
            var enableEvent = _queuedEnableEvent;
            QueuedActionHandler.QueueCoreAction(() => EventRouter.Publish(enableEvent));
            _queuedEnableEvent = null;
        }
    }
}
