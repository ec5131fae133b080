/*
 * Runs Action on a System.Threading.Timer after the interval, either once (autoStop) or repeatedly
 * until Stop. When tracked, it reports start and stop to the TimerFactory; for one-shot timers the
 * stop is reported after the action completes. Exceptions from the action are logged through
 * IErrorHandler when one is registered.
 */
using System;
using System.Threading;

namespace nCrunch.Common
{
	public class WrappedTimer : ITimer
	{
		private volatile Timer _timer;
		private readonly TimeSpan _interval;
		private readonly bool _autoStop;
		private readonly TimerFactory _factory;

		private readonly bool _isTrackedAction;

		public WrappedTimer(TimerFactory factory, TimeSpan interval, bool autoStop, bool isTrackedAction)
		{
			_isTrackedAction = isTrackedAction;
			_factory = factory;
			_interval = interval;
			_autoStop = autoStop;
		}

		public Action Action { get; set; }

		public void Start()
		{
			if (_isTrackedAction)
			{
				_factory.TimerStarted(this);
			}

			if (_autoStop)
			{
				// An infinite period makes a one-shot timer; the int cast keeps whole
				// milliseconds.
				_timer = new Timer(timerCallback, null, (int)_interval.TotalMilliseconds, Timeout.Infinite);
			}
			else
			{
				_timer = new Timer(timerCallback, null, _interval, _interval);
			}
		}

		public void Stop()
		{
			stopTimer();

			if (_isTrackedAction)
			{
				_factory.TimerStopped(this);
			}
		}

		private void stopTimer()
		{
			var timer = _timer;
			if (timer == null)
			{
				return;
			}

			// Locking the timer instance and rechecking the field lets only one of Stop and the
			// callback dispose a given timer and clear the field.
			lock (timer)
			{
				if (_timer != timer)
				{
					return;
				}

				timer.Dispose();
				_timer = null;
			}
		}

		private void timerCallback(object action)
		{
			try
			{
				if (_autoStop)
				{
					stopTimer();
				}
				try
				{
					Action();
				}
				finally
				{
					if (_autoStop && _isTrackedAction)
					{
						_factory.TimerStopped(this);
					}
				}
			}
			catch (Exception ex)
			{
				var handler = ServiceLocator.TryGet<IErrorHandler>();
				if (handler != null)
					handler.LogException(ex, ErrorCategory.Internal);
			}
		}

		public override string ToString()
		{
			return Action.Target.GetType().FullName + "." + Action.Method.Name;
		}
	}
}
