/*
 * On construction, starts a highest-priority thread that loops forever reading the clock. When
 * more than 1000 ms passes between two iterations, it logs that gap at Spam level as a stall of
 * the process.
 */
using System;
using System.Threading;
using nCrunch.Common.Logging;

namespace nCrunch.Client
{
    public class InterruptionTracker
    {
        public InterruptionTracker()
        {
            new Thread(performTracking) {Priority = ThreadPriority.Highest}.Start();
        }

        private void performTracking(object state)
        {
            var lastCheck = DateTime.UtcNow;

            while (true)
            {
                var timeSinceLastSpin = (DateTime.UtcNow - lastCheck).TotalMilliseconds;
                if (timeSinceLastSpin > 1000)
                {
                    Logger.LogLine(LogVerbosity.Spam, "Process was locked/interrupted for " + timeSinceLastSpin + "ms");
                }
                lastCheck = DateTime.UtcNow;
            }
        }
    }
}
