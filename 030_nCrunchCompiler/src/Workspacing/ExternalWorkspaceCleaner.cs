using System;
using System.Diagnostics;
using System.Threading;
using nCrunch.Common.IO;

namespace nCrunch.Compiler.Workspacing
{
    /// <summary>
    /// Runs in a process of its own that outlives the engine: it waits until every given process
    /// has exited, then deletes the workspace directory and the additional directory.
    /// </summary>
    public class ExternalWorkspaceCleaner
    {
        private static readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Returns at once; the waiting and deleting happen on a foreground thread, which ends the
        /// cleaner's process when it is done.
        /// </summary>
        public virtual void BeginMonitoringDirectoryForCleanup(DirectoryPath directoryToMonitor, int[] processIdsToMonitor, DirectoryPath additionalDirectoryToCleanUp)
        {
            var thread = new Thread(() =>
            {
                while (anyProcessIsRunning(processIdsToMonitor))
                    Thread.Sleep(_pollInterval);

                tryDelete(directoryToMonitor);
                tryDelete(additionalDirectoryToCleanUp);
                // Nothing else is asked of this process once the engine has gone: it ends here.
                Environment.Exit(0);
            });
            thread.IsBackground = false;
            thread.Start();
        }

        private static bool anyProcessIsRunning(int[] processIds)
        {
            foreach (var processId in processIds)
            {
                // The engine's list of its processes includes this cleaner.
                if (processId == Process.GetCurrentProcess().Id)
                    continue;

                try
                {
                    if (!Process.GetProcessById(processId).HasExited)
                        return true;
                }
                catch (ArgumentException)
                {
                    // The process is gone.
                }
                catch (InvalidOperationException)
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Files still locked by something else are left behind.
        /// </summary>
        private static void tryDelete(DirectoryPath directory)
        {
            try
            {
                if (directory != null && directory.Exists())
                    directory.Delete(true);
            }
            catch (Exception)
            {
            }
        }
    }
}
