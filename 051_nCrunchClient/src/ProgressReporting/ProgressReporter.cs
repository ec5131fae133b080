/*
 * Collects named ProgressTasks into one status and publishes it as a ProgressUpdatedEvent for the
 * activity id. UpdateProgress only marks the state dirty. With a positive bufferTime, a background
 * thread wakes every bufferTime ms and publishes when the state is dirty or a second has passed;
 * with 0, UpdateProgress publishes synchronously. Tasks call back into Lock/Unlock,
 * RestartCompletedTask and RemoveTask, and all of these share one reentrant monitor, so a task may
 * lock and then call in. After Complete, run by Dispose or a matching RequestCancelledEvent, the
 * next pass publishes an all-null event and ends the background loop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Events;

using nCrunch.Common.Threading;

namespace nCrunch.Client.ProgressReporting
{
    public class ProgressReporter : IDisposable
    {
        private static readonly LightweightColor _textColor = LightweightColor.Colors.Blue;
        private static readonly LightweightColor _innerCircleColor = LightweightColor.Colors.White;
        private static readonly LightweightColor _outerCircleColor = LightweightColor.Colors.Blue;
        private static readonly LightweightColor _spinnerColor = LightweightColor.Colors.White;

        private Guid _progressActivityId;
        private List<ProgressTask> _tasks = new List<ProgressTask>();

        private int _bufferTime;
        private bool _completed;

        /// <summary>
        /// Volatile because the background loop reads it outside the lock; it is set in the
        /// completion branch of performProgressUpdate.
        /// </summary>
        private volatile bool _backgroundThreadShouldTerminate;
        /// <summary>
        /// Starts true so the first pass publishes even before any task exists.
        /// </summary>
        private volatile bool _progressIsDirty = true;

        private readonly List<LightweightColor> _spinnerColors = new List<LightweightColor>();
        private readonly StringBuilder _taskText = new StringBuilder();
        private DateTime _startTime;
        private DateTime _lastUpdate;
        private readonly object _lockHandle = new object();
        private string _activityName;
        private readonly IThreadSuspender _suspender;
        private readonly ProgressActivityType _type;

        public ProgressReporter(ProgressActivityType type, Guid progressActivityId, string activityName, int bufferTime = 200, IThreadSuspender suspender = null)
        {
            _type = type;
            _progressActivityId = progressActivityId;
            _bufferTime = bufferTime;
            _startTime = CurrentDate.UtcNow;
            _activityName = activityName;
            _suspender = suspender ?? new ThreadSuspender();

            // No thread is started for a zero buffer; publishing then runs on the caller's thread.
            if (_bufferTime > 0)
                ServiceLocator.Get<IThreadFactory>().CreateThread(performProgressUpdatesOnBackgroundThread, "ProgressReporter", null);

            // The subscription is filtered by this activity id, so only cancelling this activity
            // completes the reporter; Complete unsubscribes again.
            EventRouter.SubscribeTo<RequestCancelledEvent>(requestCancelled, EventSubscriptionThread.Any, progressActivityId);

            UpdateProgress();
        }

        private void requestCancelled(RequestCancelledEvent e)
        {
            Logger.LogLine("Progress reporter " + _progressActivityId + " is being cancelled");
            IsCancelled = true;
            Complete();
        }

        public Guid ProgressActivityId
        {
            get { return _progressActivityId; }
        }

        public bool IsCancelled { get; private set; }

        public bool IsComplete
        {
            get { return _completed; }
        }

        /// <summary>
        /// Feeds the countdown in the icon text; left at zero the icon shows "N".
        /// </summary>
        public TimeSpan ExpectedTimeToComplete { get; set; }

        public void UpdateProgress()
        {
            lock (_lockHandle)
            {
                _progressIsDirty = true;

                // With no background thread the publish happens here, still inside the lock.
                if (_bufferTime == 0)
                    performProgressUpdate();
            }
        }

        /// <summary>
        /// Lock and Unlock expose the same monitor so ProgressTask can change several fields
        /// atomically; each Lock must be paired with Unlock on the same thread, as Monitor.Exit
        /// requires.
        /// </summary>
        public void Lock()
        {
            Monitor.Enter(_lockHandle);
        }

        public void Unlock()
        {
            Monitor.Exit(_lockHandle);
        }

        private void performProgressUpdatesOnBackgroundThread()
        {
            while (!_backgroundThreadShouldTerminate)
            {
                // Sleeps first and publishes after, so the loop sees the termination flag only
                // after the pass that published completion.
                _suspender.Suspend(_bufferTime);
                performProgressUpdate();
            }
        }

        private void performProgressUpdate()
        {
            lock (_lockHandle)
            {
                // Completion case: every task is gone and Complete was called; publishing a null
                // icon, title and detail is what makes ProgressUpdatedEvent.IsComplete true.
                if (_tasks.Count == 0 && _completed)
                {
                    _backgroundThreadShouldTerminate = true;
                    EventRouter.Publish(new ProgressUpdatedEvent(_type, _progressActivityId, null, null, null));
                    return;
                }

                // Nothing changed: republish only as a heartbeat once 1000 ms have passed, so with
                // the default 200 ms buffer an idle reporter publishes roughly every 1000 to 1200
                // ms.
                if (!_progressIsDirty)
                    if ((CurrentDate.UtcNow - _lastUpdate).TotalMilliseconds < 1000)
                        return;

                _taskText.Clear();
                _spinnerColors.Clear();

                var first = true;
                foreach (var task in _tasks)
                {
                    if (first)
                        first = false;     
                    else
                        _taskText.AppendLine();

                    // Each task contributes its name plus its style-dependent suffix, such as " (3
                    // of 10)", with one task per line.
                    _taskText.Append(task.Name + task.GetProgressDescription());
                    
                    // One spinner segment per reported thread, so a task with ThreadCount 3 adds
                    // three segments of its colour.
                    for(int i = 0; i < task.ThreadCount; i++)
                        _spinnerColors.Add(task.SpinnerColor);
                }

                string progressText = _taskText.ToString();
                Logger.LogLine("ProgressReporter " + _progressActivityId + " is updating progress: " + progressText);

                EventRouter.Publish(new ProgressUpdatedEvent(_type, _progressActivityId, new UI.StatusIconState(createIconText(), _textColor, _innerCircleColor, _outerCircleColor, _spinnerColors.ToArray()), _activityName, progressText));
                
                // Cleared after publishing; the timestamp drives the heartbeat check above.
                _progressIsDirty = false;
                _lastUpdate = CurrentDate.UtcNow;
            }
        }

        /// <summary>
        /// Remaining seconds are ExpectedTimeToComplete minus the time since construction,
        /// truncated: 90 s expected and 30.4 s elapsed gives 59.6, shown as "59". A zero or
        /// negative result, including when no expectation was set, shows "N".
        /// </summary>
        private string createIconText()
        {
            var timeElapsed = CurrentDate.UtcNow - _startTime;
            var estimatedTime = ExpectedTimeToComplete - timeElapsed;

            if (estimatedTime.Ticks <= 0)
                return "N";

            return ((int)estimatedTime.TotalSeconds).ToString();
        }

        /// <summary>
        /// Clears the tasks and marks completion; the completion event itself comes from the next
        /// performProgressUpdate, which runs at once for a zero buffer and otherwise on the next
        /// background wake.
        /// </summary>
        public void Complete()
        {
            Logger.LogLine("ProgressReporter " + _progressActivityId + " reports everything completed");

            lock (_lockHandle)
            {
                _tasks.Clear();
                _completed = true;
                UpdateProgress();

                EventRouter.UnsubscribeFrom<RequestCancelledEvent>(requestCancelled, _progressActivityId);
            }
        }

        public ProgressTask BeginTask(string taskName, ProgressTaskReportingStyle reportingStyle = ProgressTaskReportingStyle.Static, LightweightColor? spinnerColor = null)
        {
            var progressTask = new ProgressTask(this, taskName, reportingStyle, spinnerColor ?? LightweightColor.Colors.White);

            lock (_lockHandle)
                _tasks.Add(progressTask);

            Logger.LogLine("ProgressReporter " + _progressActivityId + " starting new task: " + progressTask);
            UpdateProgress();

            return progressTask;
        }

        /// <summary>
        /// Called by ProgressTask.SetAllProgress when a completed task receives progress again;
        /// appending it places it last in the text.
        /// </summary>
        public void RestartCompletedTask(ProgressTask task)
        {
            Logger.LogLine("ProgressReporter " + _progressActivityId + " restarting completed task: " + task);

            lock (_lockHandle)
            {
                _tasks.Add(task);
                UpdateProgress();
            }
        }

        /// <summary>
        /// Called from ProgressTask.Complete while that task already holds the lock.
        /// </summary>
        public void RemoveTask(ProgressTask task)
        {
            Logger.LogLine("ProgressReporter " + _progressActivityId + " removing completed task: " + task);

            lock (_lockHandle)
            {
                _tasks.Remove(task);
                UpdateProgress();
            }
        }

        public void Dispose()
        {
            Complete();
        }
    }
}
