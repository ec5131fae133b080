using System;

namespace nCrunch.Common
{
    public static class TimerFactoryExtensions
    {
        /// <summary>
        /// Runs the action after the wait: once, or every interval when repeat is set.
        /// </summary>
        public static void InvokeTimedAction(this ITimerFactory timerFactory, TimeSpan timeToWait, Action action, bool repeat)
        {
            if (repeat)
                timerFactory.CreateTimer(timeToWait, action);
            else
                timerFactory.InvokeTimedAction(timeToWait, action);
        }
    }
}
