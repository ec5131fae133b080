/*
 * TrackAsBusy opens a busy period and TrackAsIdle closes it into a queue of finished periods.
 * GetLoadPercentage adds up the parts of the queued periods and any open one that fall inside the
 * window. One lock guards all this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Common.EventPiping
{
    /// <summary>
    /// Load of a dispatcher thread: the share of the last few seconds it spent busy, from the busy
    /// and idle marks its message loop makes.
    /// </summary>
    public class DispatcherLoadTracker : IDispatcherLoadTracker
    {
        private readonly object _lockHandle = new object();
        private readonly TimeSpan _window;
        private readonly Queue<KeyValuePair<DateTime, DateTime>> _busyPeriods = new Queue<KeyValuePair<DateTime, DateTime>>();
        private DateTime? _busySince;

        public DispatcherLoadTracker(int windowInSeconds)
        {
            _window = TimeSpan.FromSeconds(windowInSeconds);
        }

        public void TrackAsBusy()
        {
            lock (_lockHandle)
            {
                // A busy mark while a period is already open keeps the earlier start.
                if (_busySince == null)
                    _busySince = DateTime.UtcNow;
            }
        }

        public void TrackAsIdle()
        {
            lock (_lockHandle)
            {
                if (_busySince == null)
                    return;

                var now = DateTime.UtcNow;
                _busyPeriods.Enqueue(new KeyValuePair<DateTime, DateTime>(_busySince.Value, now));
                _busySince = null;
                prune(now);
            }
        }

        public int GetLoadPercentage()
        {
            lock (_lockHandle)
            {
                var now = DateTime.UtcNow;
                var windowStart = now - _window;
                prune(now);

                // Each period is clipped to the window start: with a 10 s window, a period from
                // now-12 s to now-8 s counts 2 s.
                var busyTicks = _busyPeriods.Sum(p => (Max(p.Value, windowStart) - Max(p.Key, windowStart)).Ticks);
                if (_busySince != null)
                    busyTicks += (now - Max(_busySince.Value, windowStart)).Ticks;

                // Integer division truncates and the result is capped at 100: 2.5 s busy in a 10 s
                // window gives 25.
                return (int)Math.Min(100, busyTicks * 100 / _window.Ticks);
            }
        }

        private void prune(DateTime now)
        {
            // Periods are queued in the order they close, so pruning from the front can stop at
            // the first period that still ends inside the window.
            while (_busyPeriods.Count > 0 && _busyPeriods.Peek().Value < now - _window)
                _busyPeriods.Dequeue();
        }

        private static DateTime Max(DateTime a, DateTime b)
        {
            return a > b ? a : b;
        }
    }
}
