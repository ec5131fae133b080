/*
 * Creates timers, runs one-off delayed actions, and reports tracked timers through a count and a
 * dump method.
 */
using System;

namespace nCrunch.Common
{
	public interface ITimerFactory
	{
		/// <summary>
		/// With the default arguments, a created timer starts at once, does not stop itself and is
		/// not tracked.
		/// </summary>
		ITimer CreateTimer(TimeSpan interval, Action action, bool autoStart = true, bool autoStop = false, bool isTrackedAction = false);
		void InvokeTimedAction(TimeSpan timeToWait, Action action, bool isTrackedAction = false);

		int ActiveTrackedTimers { get; }

		void DumpTrackedTimers();
	}
}
