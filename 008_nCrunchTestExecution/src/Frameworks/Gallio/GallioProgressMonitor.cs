/*
 * Gives Gallio a progress monitor that only forwards status text to the ServiceLocator logger;
 * task names, work units and cancellation requests are accepted and dropped.
 */
using System;
using nCrunch.Common;
using Gallio.Runtime.ProgressMonitoring;

namespace nCrunch.TestExecution.Frameworks.Gallio
{
    public class GallioProgressMonitor : IProgressMonitor
    {
        private nCrunch.Common.ILogger _logger;
        public GallioProgressMonitor()
        {
            _logger = ServiceLocator.Get<nCrunch.Common.ILogger>();
        }

        public event EventHandler Canceled;

        public void Dispose()
        {
        }

        /// <summary>
        /// Cancellation is never reported: this returns false, Cancel and ThrowIfCanceled do
        /// nothing, so a Gallio run cannot be stopped through this monitor.
        /// </summary>
        public bool IsCanceled
        {
            get
            {
                return false;
            }
        }

        public ProgressMonitorTaskCookie BeginTask(string taskName, double totalWorkUnits)
        {
            return new ProgressMonitorTaskCookie(this);
        }

        public void SetStatus(string status)
        {
            _logger.LogLine("GallioProgressMonitor: " + status);
        }

        public void Worked(double workUnits)
        {
        }

        public void Cancel()
        {
        }

        public void Done()
        {
        }

        /// <summary>
        /// The parent's share of work is ignored; each sub-monitor is a new, separate instance with
        /// its own logger lookup.
        /// </summary>
        public IProgressMonitor CreateSubProgressMonitor(double parentWorkUnits)
        {
            return new GallioProgressMonitor();
        }

        public void ThrowIfCanceled()
        {
        }
    }
}
