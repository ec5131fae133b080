/*
 * Polls an owner process every seven seconds on a timer thread, first check immediately, and exits
 * this process with code zero once that process can no longer be found.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace nCrunch.TaskRunner
{
    /// <summary>
    /// Watches a process and terminates this process when the watched process terminates
    /// </summary>
    public class OwnerProcessWatcher
    {
        private int m_OwnerProcessId;
        private Timer m_WatcherTimer;

        public OwnerProcessWatcher(int ownerProcessId)
        {
            m_OwnerProcessId = ownerProcessId;
            m_WatcherTimer = new Timer(delegate
            {
                try
                {
                    while (true)
                    {
                        // GetProcessById throws when no process has the id, so the catch below is
                        // the exit path.
                        Process.GetProcessById(m_OwnerProcessId);
                        return;
                    }
                }
                catch
                {
                    Environment.Exit(0);
                }
            }, null, TimeSpan.Zero, new TimeSpan(0, 0, 7));
        }
    }
}
