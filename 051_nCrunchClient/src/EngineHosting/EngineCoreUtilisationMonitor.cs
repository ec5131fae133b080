/*
 * Reports engine core load while monitoring is switched on. Start and stop events, handled on the
 * event-piping worker thread, create or stop a 200 ms timer. Each tick publishes the load
 * percentage from the core message dispatcher's LoadTracker.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.EngineHosting
{
    public class EngineCoreUtilisationMonitor
    {
        /// <summary>
        /// Volatile so a timer tick on another thread sees a stop at once and publishes nothing
        /// more.
        /// </summary>
        private volatile bool _isMonitoring;
        private ITimer _monitoringTimer;
        private ICoreMessageDispatcher _coreMessageDispatcher;

        public EngineCoreUtilisationMonitor()
        {
            // Both subscriptions use the event-piping worker thread, so start and stop run on the
            // same thread in the order published.
            EventRouter.SubscribeTo<EngineCoreUtilisationMonitoringStartedEvent>(e => startMonitoring(), EventSubscriptionThread.EventPipingWorkerThread);
            EventRouter.SubscribeTo<EngineCoreUtilisationMonitoringStoppedEvent>(e => stopMonitoring(), EventSubscriptionThread.EventPipingWorkerThread);

            // The dispatcher is resolved once at construction, so it must already be registered
            // with the ServiceLocator.
            _coreMessageDispatcher = ServiceLocator.Get<ICoreMessageDispatcher>();
        }

        private void startMonitoring()
        {
            _isMonitoring = true;
            // A new timer fires checkUtilisation every 200 milliseconds; the last three flags are
            // passed through to the timer factory as given.
            _monitoringTimer = ServiceLocator.Get<ITimerFactory>().CreateTimer(TimeSpan.FromMilliseconds(200), checkUtilisation, true, false, false);
        }

        private void stopMonitoring()
        {
            _isMonitoring = false;
            // The null-conditional call allows a stop before any start.
            _monitoringTimer?.Stop();
        }

        private void checkUtilisation()
        {
            // Ticks that were already queued when monitoring stopped return here without
            // publishing.
            if (!_isMonitoring)
                return;

            EventRouter.Publish(new EngineCoreUtilisationUpdatedEvent(_coreMessageDispatcher.LoadTracker.GetLoadPercentage()));
        }
    }
}
