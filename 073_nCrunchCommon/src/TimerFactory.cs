/*
 * Creates WrappedTimer instances and keeps a set of timers that are added through TimerStarted and
 * removed through TimerStopped. This set lets the running count be read and the timers be logged.
 * Every member that touches the set locks on the set itself.
 */
using System.Collections.Generic;
using System.Threading;
using System;

namespace nCrunch.Common
{
    public class TimerFactory : ITimerFactory
    {
        private HashSet<WrappedTimer> _activeTrackedTimers = new HashSet<WrappedTimer>();

        public ITimer CreateTimer(TimeSpan interval, Action action, bool autoStart = true, bool autoStop = false, bool isTrackedAction = false)
        {
            // The action is set in the initializer, before Start, so it is in place before the
            // timer can first fire.
            var timerToReturn = new WrappedTimer(this, interval, autoStop, isTrackedAction)
            {
                Action = action
            };

            if (autoStart)
                timerToReturn.Start();

            return timerToReturn;
        }

        public void InvokeTimedAction(TimeSpan timeToWait, Action action, bool isTrackedAction = false)
        {
            // One-shot, with autoStop set and no reference returned, so the caller can't stop it.
            var tempTimer = new WrappedTimer(this, timeToWait, true, isTrackedAction) { Action = action};
            tempTimer.Start();
        }

        public void TimerStarted(WrappedTimer timer)
        {
            lock (_activeTrackedTimers)
                _activeTrackedTimers.Add(timer);
        }

        public void TimerStopped(WrappedTimer timer)
        {
            lock (_activeTrackedTimers)
                _activeTrackedTimers.Remove(timer);
        }

        public int ActiveTrackedTimers { get { lock (_activeTrackedTimers) return _activeTrackedTimers.Count;}}

        public void DumpTrackedTimers()
        {
            // Logs while holding the lock, so concurrent TimerStarted and TimerStopped calls wait
            // until the dump finishes.
            lock (_activeTrackedTimers)
                foreach (var timer in _activeTrackedTimers)
                    Logging.Logger.LogLine(timer.ToString());
        }
    }
}
