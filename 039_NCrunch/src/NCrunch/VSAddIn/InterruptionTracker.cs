/*
 * Measures how long the process stalls by running a highest-priority thread in an endless loop.
 * Any gap over 100 ms between two passes is added to a running total. Every 20 seconds the total
 * is logged along with the time since construction.
 */
using System;
using System.Threading;
using nCrunch.Core;
using nCrunch.Common;

namespace nCrunch.VSAddIn
{
	public class InterruptionTracker
	{
		private long m_InterruptionTime;
		private DateTime m_StartTime = DateTime.UtcNow;

		public InterruptionTracker()
		{
			var priorityThread = new Thread(Run);
			priorityThread.Priority = ThreadPriority.Highest;
			priorityThread.Start();
		}

		private void Run(Object param)
		{
			var lastIteration = DateTime.UtcNow;
			var lastLogTime = DateTime.UtcNow;
			while (true)
			{
				var millisecondsWaited = (DateTime.UtcNow - lastIteration).TotalMilliseconds;
				// Only gaps over 100 ms count. A 250 ms stall adds 250, while a 90 ms gap adds
				// nothing.
				if (millisecondsWaited > 100)
				{
					m_InterruptionTime += (long)millisecondsWaited;
				}

				lastIteration = DateTime.UtcNow;

				if ((DateTime.UtcNow - lastLogTime).TotalSeconds > 20)
				{
					lastLogTime = DateTime.UtcNow;
					ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.CriticalDebug, "Interruption Time: {0}ms. Total uninterrupted uptime: {1}", m_InterruptionTime, DateTime.UtcNow - m_StartTime);
				}
			}
		}
	}
}
