using System;
using nCrunch.Common;

namespace nCrunch.Client.Model.DelayedBuild
{
    /// <summary>
    /// Schedules an action to be executed after a delayed period of time. If the last timer is started before the
    /// time has elapsed, then the delay starts again and the action will not happen until after the delay again.
    /// </summary>
    public class TimeDelayedSlidingAction<T>
    {
        private readonly object _lockHandle = new object();
        private readonly ITimerFactory _timerFactory;
        private T _data;
        private Action<T> _action;
        private volatile int _scheduleVersion;
        private ITimer _lastTimer;
        private bool _useTrackedTimers;

        public TimeDelayedSlidingAction(bool useTrackedTimers)
        {
            _useTrackedTimers = useTrackedTimers;
            _timerFactory = ServiceLocator.Get<ITimerFactory>();
        }

        /// <summary>
        /// Each call restarts the delay, so the action runs once after calls stop for timeToDelay.
        /// Pending data is combined when it implements ICombinable, otherwise replaced; the latest
        /// action wins.
        /// </summary>
        public void ScheduleAction(Action<T> action, T actionData, TimeSpan timeToDelay)
        {
            lock (_lockHandle)
            {
                // After a run _data is reset to default, so for reference types the first request
                // of a new batch is stored as is rather than combined with null.
                if (_data is ICombinable)
                {
                    _data = (T)((ICombinable) _data).CombineWith((ICombinable) actionData);
                }
                else
                {
                    _data = actionData;
                }

                _action = action;

                if (_lastTimer != null)
                {
                    _lastTimer.Stop();
                }

                // Bumping the version makes any timer already in flight ignore itself, even if Stop
                // came too late to prevent its callback.
                _scheduleVersion++;
                var version = _scheduleVersion;

                _lastTimer = _timerFactory.CreateTimer(timeToDelay, () => tryToPerformAction(version), true, true, _useTrackedTimers);
            }
        }

        /// <summary>
        /// Only the timer from the most recent schedule performs the action; older ones see a
        /// changed version and return.
        /// </summary>
        private void tryToPerformAction(int version)
        {
            T actionData;
            Action<T> action;

            // The version is checked, and the data taken and cleared, under the lock so a schedule
            // arriving now starts a fresh batch.
            lock (_lockHandle)
            {
                if (version != _scheduleVersion)
                {
                    return;
                }

                actionData = _data;
                _data = default(T);
                action = _action;
            }

            // Runs outside the lock so the action may schedule again without blocking.
            action(actionData);
        }
    }
}
