/*
 * Base class for processing tasks. Subclasses supply preparation, the work itself, performance
 * data and cleanup, and are driven in the order prepare, process, complete, free.
 * ProcessTaskAndReturnSuccessFlag records the start time that CompleteProcessing uses to compute
 * ProcessingTime, so overrides of CompleteProcessing call the base first.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Core.Grid;

namespace nCrunch.Core.Processing
{
    public abstract class TaskLogic
    {
        private DateTime _startTime;
        private readonly ResourceUsageStamp _resourceUsage;
        /// <summary>
        /// Kill only sets this flag; subclasses decide whether and how to respond to it.
        /// </summary>
        protected bool _wasKilled;
        protected Guid _taskId;

        public abstract void PrepareForProcessing();
        public abstract PerfTracker GetPerfData();
        public abstract bool DoProcessTaskAndReturnSuccessFlag();
        public abstract void Free();

        public TaskLogic(Guid taskId, ResourceUsageStamp resourceUsage, uint threadCount)
        {
            _taskId = taskId;
            _resourceUsage = resourceUsage;
            ThreadCount = threadCount;
            LoggedText = new System.Text.StringBuilder();
        }

        public Guid TaskId
        {
            get { return _taskId; }
        }

        public uint ThreadCount { get; private set; }

        public bool ProcessTaskAndReturnSuccessFlag()
        {
            Logger.LogLine("Launching task: " + this);

            _startTime = DateTime.Now;
            // Call this rather than DoProcessTaskAndReturnSuccessFlag directly, or ProcessingTime
            // is measured from the default DateTime.
            return DoProcessTaskAndReturnSuccessFlag();
        }

        public virtual void CompleteProcessing(bool processingSuccessful)
        {
            ProcessingTime = DateTime.Now - _startTime;
        }

        public System.Text.StringBuilder LoggedText { get; set; }

        public TimeSpan ProcessingTime { get; private set; }

        public ResourceUsageStamp ResourceUsage
        {
            get { return _resourceUsage; }
        }

        public virtual void Kill()
        {
            _wasKilled = true;
        }

        public virtual bool IsPrimaryTask
        {
            get { return false; }
        }

        public GridClientDescription ClientDescription { get; set; }
    }
}
