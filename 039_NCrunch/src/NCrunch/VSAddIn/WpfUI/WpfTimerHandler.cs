/*
 * Creates repeating timers that call a caller's EventHandler, backed either by a WPF
 * DispatcherTimer bound to a given Dispatcher or by a Windows Forms Timer. Each WrappedWpfTimer
 * holds only one of the two, and both constructors start it at once, so Start and Stop just resume
 * and pause it.
 */
using System;
using System.Windows.Forms;
using System.Windows.Threading;

namespace nCrunch.VSAddIn.WpfUI
{
    public class WpfTimerHandler : IWpfTimerHandler
    {
        public IWrappedWpfTimer SetDispatcherTimer(EventHandler handler, TimeSpan interval, Dispatcher dispatcher)
        {
            return new WrappedWpfTimer(handler, interval, dispatcher);
        }

        public IWrappedWpfTimer SetTimer(EventHandler handler, TimeSpan interval)
        {
            return new WrappedWpfTimer(handler, interval);
        }
    }

    public interface IWpfTimerHandler
    {
        IWrappedWpfTimer SetDispatcherTimer(EventHandler handler, TimeSpan interval, System.Windows.Threading.Dispatcher dispatcher);
        IWrappedWpfTimer SetTimer(EventHandler handler, TimeSpan delay);
    }

    public class WrappedWpfTimer : IWrappedWpfTimer
    {
        private DispatcherTimer _dispatcherTimer;
        private System.Windows.Forms.Timer _timer;

        public WrappedWpfTimer(EventHandler handler, TimeSpan interval, System.Windows.Threading.Dispatcher dispatcher)
        {
            // Ticks are queued on the supplied dispatcher's thread at Normal priority.
            _dispatcherTimer = new DispatcherTimer(interval, DispatcherPriority.Normal, handler, dispatcher);
            _dispatcherTimer.Start();
        }

        public WrappedWpfTimer(EventHandler handler, TimeSpan interval)
        {
            _timer = new System.Windows.Forms.Timer();
            _timer.Tick += handler;
            // The cast drops fractional milliseconds, so 250.9 ms becomes 250.
            _timer.Interval = (int)(interval.TotalMilliseconds);
            _timer.Start();
        }

        public void Start()
        {
            // Only one timer field is non-null per instance, so the null-conditional calls reach
            // just the timer its constructor created.
            _dispatcherTimer?.Start();
            _timer?.Start();
        }

        public void Stop()
        {
            _dispatcherTimer?.Stop();
            _timer?.Stop();
        }
    }

    public interface IWrappedWpfTimer
    {
        void Start();
        void Stop();
    }
}
