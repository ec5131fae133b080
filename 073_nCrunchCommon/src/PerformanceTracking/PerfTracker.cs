using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Serialization;

namespace nCrunch.Common.PerformanceTracking
{
    /// <summary>
    /// Records how long the steps of one piece of work take, as a tree of activities under a root.
    /// A tracker travels with its task between processes, so the steps taken in a task runner are
    /// added to the engine's record. Current is the tracker of the work on the calling thread.
    /// </summary>
    [Serializable]
    public partial class PerfTracker : ISelfSerializable
    {
        private const string RootActivityName = "Root";

        [ThreadStatic]
        private static PerfTracker _current;

        private PerfActivity _rootActivity;
        [NonSerialized]
        private PerfActivity _currentActivity;

        public PerfTracker() : this(CurrentDate.UtcNow, CurrentDate.UtcNow)
        {
        }

        /// <summary>
        /// The root starts at rootStartTime, which may be earlier than now, e.g. the user action
        /// that led to the work.
        /// </summary>
        public PerfTracker(DateTime now, DateTime rootStartTime)
        {
            _rootActivity = new PerfActivity(RootActivityName, null, rootStartTime) { Stop = now };
            _currentActivity = _rootActivity;
        }

        public static PerfTracker Current
        {
            get { return _current; }
            set { _current = value; }
        }

        public PerfActivity RootActivity
        {
            get { return _rootActivity; }
        }

        private PerfActivity CurrentActivity
        {
            get { return _currentActivity ?? (_currentActivity = _rootActivity); }
        }

        /// <summary>
        /// Tracks the action under the calling thread's tracker, or just runs it when there is none.
        /// </summary>
        public static void TryTrackActivity(string name, Action action)
        {
            var tracker = Current;
            if (tracker == null)
                action();
            else
                tracker.TrackActivity(name, action);
        }

        public static void TryTrackUnreliableActivity(string name, Action action)
        {
            var tracker = Current;
            if (tracker == null)
                action();
            else
                tracker.TrackUnreliableActivity(name, action);
        }

        /// <summary>
        /// Runs the action as a child of the current activity; the activity is closed even if the
        /// action throws.
        /// </summary>
        public void TrackActivity(string name, Action action)
        {
            var activity = StartTrackingActivity(name);
            try
            {
                action();
            }
            finally
            {
                stopActivity(activity);
            }
        }

        public T TrackActivity<T>(string name, Func<T> func)
        {
            var result = default(T);
            TrackActivity(name, () => { result = func(); });
            return result;
        }

        /// <summary>
        /// For work that may leave nested activities open (such as code under test); whatever it
        /// left open is closed with it.
        /// </summary>
        public void TrackUnreliableActivity(string name, Action action)
        {
            TrackActivity(name, action);
        }

        public PerfActivity StartTrackingActivity(string name)
        {
            lock (_rootActivity)
            {
                var parent = CurrentActivity;
                var activity = new PerfActivity(name, parent, CurrentDate.UtcNow) { Stop = DateTime.MinValue };
                parent.AddChild(activity);
                _currentActivity = activity;
                return activity;
            }
        }

        /// <summary>
        /// Closes the innermost open activity of that name and any opened inside it. An activity
        /// that is not open is an error unless throwIfNotOpen is false.
        /// </summary>
        public void StopTrackingActivity(string name, bool throwIfNotOpen = true)
        {
            lock (_rootActivity)
            {
                for (var activity = CurrentActivity; activity != null && activity != _rootActivity; activity = activity.Parent)
                {
                    if (activity.Name == name)
                    {
                        stopActivity(activity);
                        return;
                    }
                }
            }

            if (throwIfNotOpen)
                throw new InvalidOperationException("Performance tracking activity '" + name + "' is not in progress");
        }

        private void stopActivity(PerfActivity activity)
        {
            lock (_rootActivity)
            {
                var now = CurrentDate.UtcNow;

                for (var open = CurrentActivity; open != null && open != _rootActivity; open = open.Parent)
                {
                    if (open.Stop < open.Start)
                        open.Stop = now;

                    if (open == activity)
                    {
                        _currentActivity = open.Parent;
                        break;
                    }
                }

                activity.Stop = now;
                if (_rootActivity.Stop < now)
                    _rootActivity.Stop = now;
            }
        }

        /// <summary>
        /// Adds another tracker's record under the current activity: as one activity (renamed when
        /// a name is given), or with ignoreNonRuntimeData as just the steps it recorded, leaving
        /// out its root's own span.
        /// </summary>
        public void AddTrackedPerfDataToContext(PerfTracker otherTracker, string activityName = null, bool ignoreNonRuntimeData = false)
        {
            if (otherTracker == null)
                return;

            var added = otherTracker.Clone()._rootActivity;

            lock (_rootActivity)
            {
                var parent = CurrentActivity;

                if (ignoreNonRuntimeData)
                {
                    foreach (var child in added.Children)
                        parent.AddChild(reparent(child, parent));
                }
                else
                {
                    if (activityName != null)
                        added.Name = activityName;

                    parent.AddChild(reparent(added, parent));
                }

                extendStop(_rootActivity);
            }
        }

        /// <summary>
        /// Narrows the root to the span of its steps, so a tracker that waited before starting
        /// work shows only the work.
        /// </summary>
        public void TrimRootTimes()
        {
            lock (_rootActivity)
            {
                if (_rootActivity.Children.Count == 0)
                    return;

                _rootActivity.Start = _rootActivity.Children.Min(c => c.Start);
                _rootActivity.Stop = _rootActivity.Children.Max(c => c.Stop);
            }
        }

        /// <summary>
        /// Closes any activity left without a stop time and makes each parent span its children.
        /// </summary>
        public void EnsureTimesAreAligned()
        {
            lock (_rootActivity)
            {
                extendStop(_rootActivity);
                _rootActivity.EnsureTimesAreAligned(TimeSpan.Zero);
            }
        }

        public PerfTracker Clone()
        {
            lock (_rootActivity)
            {
                var clone = (PerfTracker)MemberwiseClone();
                clone._rootActivity = copy(_rootActivity, null);
                clone._currentActivity = clone._rootActivity;
                return clone;
            }
        }

        public void Serialize(SerializationContext context)
        {
            lock (_rootActivity)
                writeActivity(context, _rootActivity);
        }

        public void Deserialize(DeserializationContext context)
        {
            _rootActivity = readActivity(context, null);
            _currentActivity = _rootActivity;

            // Activities still open when sent stay open, so the receiving side can stop the one
            // the sender started around the call (such as the IPC send).
            for (var open = _rootActivity.Children.LastOrDefault(); open != null && open.Stop < open.Start; open = open.Children.LastOrDefault())
                _currentActivity = open;
        }

        private static void writeActivity(SerializationContext context, PerfActivity activity)
        {
            context.Writer.Write(activity.Name ?? string.Empty);
            context.Writer.Write(activity.Start.Ticks);
            context.Writer.Write(activity.Stop.Ticks);
            context.Writer.Write(activity.Children.Count);

            foreach (var child in activity.Children)
                writeActivity(context, child);
        }

        private static PerfActivity readActivity(DeserializationContext context, PerfActivity parent)
        {
            var activity = new PerfActivity(context.Reader.ReadString(), parent, new DateTime(context.Reader.ReadInt64(), DateTimeKind.Utc));
            activity.Stop = new DateTime(context.Reader.ReadInt64(), DateTimeKind.Utc);

            for (var childCount = context.Reader.ReadInt32(); childCount > 0; childCount--)
                activity.AddChild(readActivity(context, activity));

            return activity;
        }

        private static PerfActivity copy(PerfActivity activity, PerfActivity parent)
        {
            var result = new PerfActivity(activity.Name, parent, activity.Start) { Stop = activity.Stop };
            foreach (var child in activity.Children)
                result.AddChild(copy(child, result));

            return result;
        }

        private static PerfActivity reparent(PerfActivity activity, PerfActivity newParent)
        {
            return copy(activity, newParent);
        }

        private static DateTime extendStop(PerfActivity activity)
        {
            foreach (var child in activity.Children)
            {
                var childStop = extendStop(child);
                if (activity.Stop < childStop)
                    activity.Stop = childStop;
            }

            if (activity.Stop < activity.Start)
                activity.Stop = activity.Start;

            return activity.Stop;
        }
    }
}
