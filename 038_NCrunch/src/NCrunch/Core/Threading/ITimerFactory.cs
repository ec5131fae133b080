using System;

namespace nCrunch.Core.Threading
{
	public interface ITimerFactory
	{
		ITimer CreateTimer(TimeSpan interval, Action action);
		/// <summary>
		/// Runs the action once after the wait, unlike the repeating timer.
		/// </summary>
		void InvokeTimedAction(TimeSpan timeToWait, Action action);
	}
}
