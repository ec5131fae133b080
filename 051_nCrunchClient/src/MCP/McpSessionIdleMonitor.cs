/*
 * Ends a standalone MCP engine session after a configurable idle time. An idle period starts when
 * engine work completes or the last running tool call returns, and it is cleared when a task is
 * queued or requeued. While idle, a one-shot timer publishes an IdleTimeoutEvent. If that event is
 * still current, the monitor disposes itself and publishes ShuttingDownEvent. Nothing counts as
 * idle until Start has been called, and all mutable state is guarded by _syncRoot.
 */
using System;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;

namespace nCrunch.Client.MCP
{
	public class McpSessionIdleMonitor : IDisposable
	{
		/// <summary>
		/// UTC start of the current idle period, or null when not idle. It survives timer restarts,
		/// so the remaining delay is always measured from this point.
		/// </summary>
		private DateTime? _idlePeriodStarted;
		private ITimer _idleTimer;
		/// <summary>
		/// Incremented by every stopIdleTimer call. An IdleTimeoutEvent carrying any other value
		/// came from a cancelled timer and is ignored.
		/// </summary>
		private int _idleTimerVersion;
		/// <summary>
		/// Number of overlapping tool calls; while it is above zero, no timeout is scheduled or
		/// acted on.
		/// </summary>
		private int _activeToolCalls;
		private bool _started;
		private bool _disposed;
		private readonly object _syncRoot = new object();

		public McpSessionIdleMonitor()
		{
			EventRouter.SubscribeTo<EngineWorkCompletedEvent>(e => startIdlePeriod());
			EventRouter.SubscribeTo<TaskQueuedEvent>(e => stopIdlePeriod());
			EventRouter.SubscribeTo<TaskRequeuedEvent>(e => stopIdlePeriod());
			EventRouter.SubscribeTo<IdleTimeoutEvent>(e => closeIdleSession(e.TimerVersion));
			// The filter limits this handler to changes of the idle-timeout setting. Rescheduling
			// keeps the existing idle start, so a new timeout is measured from it.
			EventRouter.SubscribeTo<SettingValueChangedEvent>(e => scheduleIdleTimeout(), default(EventSubscriptionThread), ServiceLocator.Get<ClientSettings>().McpSessionIdleTimeoutInMinutes.Id);
			EventRouter.SubscribeTo<ShuttingDownEvent>(_ => Dispose());
		}

		public void Start()
		{
			lock (_syncRoot)
			{
				if (_disposed)
				{
					throw new InvalidOperationException("The MCP session is shutting down");
				}
				if (_started)
				{
					return;
				}
				_started = true;
				// If work had already finished before Start, idling begins now; otherwise the next
				// EngineWorkCompletedEvent begins it.
				if (ServiceLocator.Get<EngineWorkCompletionMonitor>().WorkIsCompleted)
				{
					startIdlePeriod();
				}
			}
		}

		public T ExecuteToolCall<T>(Func<T> call)
		{
			lock (_syncRoot)
			{
				if (_disposed)
				{
					throw new InvalidOperationException("The MCP session is shutting down");
				}
				_activeToolCalls++;
				// Cancels the pending timer but leaves _idlePeriodStarted in place; the idle clock
				// is reset when the last call ends.
				stopIdleTimer();
			}
			try
			{
				return call();
			}
			finally
			{
				lock (_syncRoot)
				{
					_activeToolCalls--;
					if (_activeToolCalls == 0)
					{
						// This runs in finally, so a tool call that throws still restarts the idle
						// period once no calls remain.
						startIdlePeriod();
					}
				}
			}
		}

		private class IdleTimeoutEvent : RoutedEvent
		{
			public IdleTimeoutEvent(int timerVersion)
			{
				TimerVersion = timerVersion;
			}

			public int TimerVersion { get; }

			protected override string GetEventSummary() => null;

			public override bool LogDispatchMessages => false;
		}

		private void startIdlePeriod()
		{
			lock (_syncRoot)
			{
				if (!_started || _disposed)
				{
					return;
				}
				_idlePeriodStarted = CurrentDate.UtcNow;
				scheduleIdleTimeout();
			}
		}

		private void stopIdlePeriod()
		{
			lock (_syncRoot)
			{
				stopIdleTimer();
				_idlePeriodStarted = null;
			}
		}

		private void scheduleIdleTimeout()
		{
			lock (_syncRoot)
			{
				stopIdleTimer();
				if (!_started || _disposed || _activeToolCalls > 0 || !_idlePeriodStarted.HasValue || !ServiceLocator.Get<EngineWorkCompletionMonitor>().WorkIsCompleted)
				{
					return;
				}
				uint timeoutMinutes = ServiceLocator.Get<ClientSettings>().McpSessionIdleTimeoutInMinutes.Get();
				if (timeoutMinutes == 0)
				{
					return;
				}
				// Remaining wait. Example: with a 15-minute timeout and idling that began 4
				// minutes ago, the delay is 11 minutes. An overdue period gives a negative delay,
				// which is clamped to 1 ms, and the upper clamp keeps the interval within
				// int.MaxValue milliseconds.
				TimeSpan delay = TimeSpan.FromMinutes(timeoutMinutes) - (CurrentDate.UtcNow - _idlePeriodStarted.Value);
				TimeSpan timerInterval = TimeSpan.FromMilliseconds(Math.Min(int.MaxValue, Math.Max(1, delay.TotalMilliseconds)));
				// Read after stopIdleTimer bumped the version, so only the event from this timer
				// can match it.
				int timerVersion = _idleTimerVersion;
				_idleTimer = ServiceLocator.Get<ITimerFactory>().CreateTimer(timerInterval, () => EventRouter.Publish(new IdleTimeoutEvent(timerVersion)), true, true, false);
			}
		}

		private void stopIdleTimer()
		{
			_idleTimerVersion++;
			if (_idleTimer != null)
			{
				_idleTimer.Stop();
				_idleTimer = null;
			}
		}

		private void closeIdleSession(int timerVersion)
		{
			lock (_syncRoot)
			{
				if (!_started || _disposed || timerVersion != _idleTimerVersion || _activeToolCalls > 0 || !ServiceLocator.Get<EngineWorkCompletionMonitor>().WorkIsCompleted)
				{
					return;
				}
				uint timeoutMinutes = ServiceLocator.Get<ClientSettings>().McpSessionIdleTimeoutInMinutes.Get();
				if (timeoutMinutes == 0)
				{
					return;
				}
				// If the full timeout has not yet passed since the idle start, a timer is set for
				// the remainder instead of closing the session.
				if (CurrentDate.UtcNow - _idlePeriodStarted.Value < TimeSpan.FromMinutes(timeoutMinutes))
				{
					scheduleIdleTimeout();
					return;
				}
				// Dispose runs under the lock, so no tool call can begin in between. The log line
				// and ShuttingDownEvent follow outside the lock. This monitor's own
				// ShuttingDownEvent handler then calls Dispose again, which only repeats the flag
				// and timer reset.
				Dispose();
			}
			Logger.LogLine(LogVerbosity.Normal, "Closing standalone MCP engine session after its idle timeout");
			EventRouter.Publish(new ShuttingDownEvent());
		}

		public void Dispose()
		{
			lock (_syncRoot)
			{
				_disposed = true;
				stopIdleTimer();
				_idlePeriodStarted = null;
			}
		}
	}
}
