/*
 * Exits the current process with code 0 once the given process ID can no longer be found, checking
 * at once and then every seven seconds.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace NCrunch.TaskRunner
{
    public class OwnerProcessWatcher
    {
        private readonly int _ownerProcessId;
        private readonly Timer _monitoringTimer;

        public OwnerProcessWatcher(int ownerProcessId)
        {
            _ownerProcessId = ownerProcessId;
            _monitoringTimer = new Timer(
                OwnerProcessWatchdogTimerElapsed,
                null,
                TimeSpan.Zero,
                new TimeSpan(0, 0, 0, 7));
        }

        private void OwnerProcessWatchdogTimerElapsed(object state)
        {
            try
            {
                var _ = Process.GetProcessById(_ownerProcessId);
            }
            catch
            {
                // Any exception from the lookup, such as no process having that ID, counts as the
                // owner being gone.
                Environment.Exit(0);
            }
        }
    }
}
