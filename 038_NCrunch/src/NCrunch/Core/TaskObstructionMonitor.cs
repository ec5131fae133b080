/*
 * Blocks processing tasks and the build thread while the IDE reports a build in progress, and
 * releases them once it ends. Both hold methods share one manual-reset event and one polling
 * timer, guarded by a lock. The first caller that sees a build resets the event and starts a 500
 * ms timer. Each tick rechecks the build state; once the build is over, it stops and clears the
 * timer and sets the event so every waiter proceeds.
 */
using System;
using nCrunch.Common;
using nCrunch.Core.Processing;
using nCrunch.Core.Threading;
using System.Threading;

namespace nCrunch.Core
{
    public class TaskObstructionMonitor
    {
        private readonly IHostingEnvironment hostingEnvironment;
        /// <summary>
        /// Starts signalled, so nothing blocks until a build is first seen.
        /// </summary>
        private readonly ManualResetEvent executionAllowedEvent = new ManualResetEvent(true);
        private ITimer waitTimer;
        private readonly object threadLock = new object();

        public TaskObstructionMonitor()
        {
            hostingEnvironment = ServiceLocator.Get<IHostingEnvironment>();
        }

        public void HoldTaskUntilExecutionIsAllowed(ProcessingTask task)
        {
            if (hostingEnvironment.IsIDEBuildInProgress)
            {
                lock (threadLock)
                {
                    // A null timer means no hold is active, so only the first obstructed caller
                    // resets the event and later callers create no extra timers.
                    if (waitTimer == null)
                    {
                        executionAllowedEvent.Reset();
                        waitTimer = ServiceLocator.Get<ITimerFactory>().CreateTimer(TimeSpan.FromMilliseconds(500), TickWaitTimer);
                    }
                }

                ServiceLocator.Get<ILogger>().LogLine("Task {0} was obstructed from running", task);
                task.IsPaused = true;
            }

            // If no build was seen, this returns at once unless another caller's hold is still
            // active.
            executionAllowedEvent.WaitOne();
            task.IsPaused = false;
        }

        public void HoldBuildThreadUntilExecutionIsAllowed()
        {
            if (hostingEnvironment.IsIDEBuildInProgress)
            {
                lock (threadLock)
                {
                    if (waitTimer == null)
                    {
                        executionAllowedEvent.Reset();
                        waitTimer = ServiceLocator.Get<ITimerFactory>().CreateTimer(TimeSpan.FromMilliseconds(500), TickWaitTimer);
                    }
                }

                ServiceLocator.Get<ILogger>().LogLine("Build thread was obstructed from running");
            }

            executionAllowedEvent.WaitOne();
        }

        private void TickWaitTimer()
        {
            if (hostingEnvironment.IsIDEBuildInProgress == false)
            {
                lock (threadLock)
                {
                    // Rechecked under the lock because a build may have restarted, or another tick
                    // may already have released the hold.
                    if (waitTimer == null || hostingEnvironment.IsIDEBuildInProgress)
                        return;
                    waitTimer.Stop();
                    waitTimer = null;
                    executionAllowedEvent.Set();
                }
            }
        }
    }
}
