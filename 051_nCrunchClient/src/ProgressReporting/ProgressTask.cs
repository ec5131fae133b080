/*
 * A unit of work shown by a ProgressReporter, holding name, style, current and maximum progress
 * and thread count. Every change takes the reporter's monitor through Lock/Unlock so the
 * reporter's publish pass reads consistent values, and progress changes mark the reporter dirty.
 * Complete removes the task from the reporter; a later SetAllProgress whose current differs from
 * max puts it back through RestartCompletedTask.
 */
using System;
using System.Threading;
using nCrunch.Common;
using nCrunch.Core;


namespace nCrunch.Client.ProgressReporting
{
    public class ProgressTask : IDisposable
    {
        private int _maxProgress;
        private int _currentProgress;
        private volatile int _threadCount;
        private bool _isComplete;
        private readonly ProgressReporter _reporter;

        public ProgressTask(ProgressReporter reporter, string name, ProgressTaskReportingStyle reportingStyle, LightweightColor spinnerColor)
        {
            Name = name;
            Id = Guid.NewGuid();
            ReportingStyle = reportingStyle;
            SpinnerColor = spinnerColor;
            _reporter = reporter;
            // One thread by default, which gives the task one spinner segment.
            _threadCount = 1;
        }

        /// <summary>
        /// Changes name and style together under the lock but does not mark the reporter dirty, so
        /// the new name appears on the next publish, at the latest on the one-second heartbeat.
        /// </summary>
        public void Rename(string newName, ProgressTaskReportingStyle newReportingStyle)
        {
            _reporter.Lock();
            try
            {
                Name = newName;
                ReportingStyle = newReportingStyle;
            }
            finally 
            {
                _reporter.Unlock();
            }
        }

        public ProgressTaskReportingStyle ReportingStyle { get; private set; }
        public string Name { get; private set; }
        public Guid Id { get; }

        public int ThreadCount
        {
            get { return _threadCount; }
        }

        public LightweightColor SpinnerColor { get; }

        public int CurrentProgress
        {
            get { return _currentProgress; }
        }

        public int MaxProgress
        {
            get { return _maxProgress; }
        }

        public ProgressReporter ProgressReporter
        {
            get { return _reporter; }
        }

        public void SetAllProgress(int currentProgress, int maxProgress, int threadCount = 1)
        {
            _reporter.Lock();
            try
            {
                _maxProgress = maxProgress;
                _currentProgress = currentProgress;
                _threadCount = threadCount;

                // A completed task rejoins the reporter only if it is not at its maximum: after
                // Complete, SetAllProgress(3, 10) re-adds it, while SetAllProgress(10, 10) only
                // marks the reporter dirty and the task stays out.
                if (currentProgress != maxProgress && _isComplete)
                {
                    // RestartCompletedTask already calls UpdateProgress, which is why that call
                    // sits only in the else branch.
                    _reporter.RestartCompletedTask(this);
                    _isComplete = false;
                }
                else
                    _reporter.UpdateProgress();
            }
            finally
            {
                _reporter.Unlock();
            }
        }

        public void SetCurrentProgress(int currentProgress, int threadCount = 1)
        {
            _reporter.Lock();
            try
            {
                // Unchanged values return without dirtying the reporter, and the existing maximum
                // is kept; SetAllProgress takes the lock again, which Monitor allows.
                if (currentProgress == _currentProgress && _threadCount == threadCount)
                    return;

                SetAllProgress(currentProgress, _maxProgress, threadCount);
            }
            finally 
            {
                _reporter.Unlock();
            }
        }

        public string GetProgressDescription()
        {
            _reporter.Lock();
            try
            {
                switch (ReportingStyle)
                {
                    case ProgressTaskReportingStyle.Fraction:
                        return " (" + _currentProgress + " of " + _maxProgress + ")";
                    
                    case ProgressTaskReportingStyle.Percentage:
                        // Truncates toward zero: 3 of 8 is 37.5, shown as " (37%)".
                        return " (" + (int)((_currentProgress / (double)_maxProgress) * 100) + "%)";

                    case ProgressTaskReportingStyle.Static:
                        return string.Empty;
                }

                // A style outside the three handled throws NotSupportedException naming it.
                throw new NotSupportedException(ReportingStyle.ToString());
            }
            finally
            {
                _reporter.Unlock();
            }
        }
        
        public void Complete()
        {
            _reporter.Lock();
            try
            {
                // The flag is set before removal so that a later SetAllProgress knows to restart
                // the task.
                _isComplete = true;
                _reporter.RemoveTask(this);
            }
            finally
            {
                _reporter.Unlock();
            }
        }

        public bool IsComplete
        {
            get 
            { 
                return _isComplete; 
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public void Dispose()
        {
            Complete();
        }
    }
}
