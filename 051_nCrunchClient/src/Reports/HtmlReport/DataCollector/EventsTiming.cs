/*
 * Derives a run's start, end and length from collected data. Each bound prefers a system event
 * (the first enabled event for the start, the last disabled event for the end) and caches its
 * time. When that event is absent, it falls back to the cached time, then to task and
 * grid-node-task times, so reading a property can change state.
 */
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;
using nCrunch.Client.Reports.HtmlReport.DataCollector.Model;
using System;
using System.Linq;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
	public class EventsTiming
	{
		private readonly EventStore _events;
		/// <summary>
		/// DateTime.MinValue marks a time that has not been recorded yet.
		/// </summary>
		private DateTime _recordedStartTime = DateTime.MinValue;
		private DateTime _recordedEndTime = DateTime.MinValue;

		public EventsTiming(EventStore events)
		{
			_events = events;
		}

		/// <summary>
		/// The cast truncates toward zero, so a run 90.9 seconds long gives 90.
		/// </summary>
		public int TotalDurationInSeconds => (int)(RunEnd - RunStart).TotalSeconds;

		public DateTime RunEnd
		{
			get
			{
				var lastRunDisabledEvent = _events.Storage.Events.LastSystemDisabledEvent;
				if (lastRunDisabledEvent != null)
				{
					_recordedEndTime = lastRunDisabledEvent.CollectedOn;
					return lastRunDisabledEvent.CollectedOn;
				}

				if(_recordedEndTime > DateTime.MinValue)
					return _recordedEndTime;

				var maxTaskEndTime = _events.Tasks.Max(t => t.EndTime);
				// With no grid node tasks, MinValue is used, which can never win in
				// DateArithmetic.Max.
				var maxGridTaskEndTime = _events.Tasks.GridNodeTasks.Any() ? _events.Tasks.GridNodeTasks.Max(t => t.EndTime) : DateTime.MinValue;
				return DateArithmetic.Max(maxTaskEndTime, maxGridTaskEndTime);
			}
		}

		public DateTime RunStart
		{
			get
			{
				var firstRunEnabledEvent = _events.Storage.Events.FirstSystemEnabledEvent;
				if (firstRunEnabledEvent != null)
				{
					_recordedStartTime = firstRunEnabledEvent.CollectedOn;
					return firstRunEnabledEvent.CollectedOn;
				}

				if(_recordedStartTime > DateTime.MinValue)
					return _recordedStartTime;

				var minTaskEndTime = _events.Tasks.Min(t => t.StartTime);
				// MaxValue plays the same neutral role here for Min.
				var minGridTaskEndTime = _events.Tasks.GridNodeTasks.Any() ? _events.Tasks.GridNodeTasks.Min(g => g.StartTime) : DateTime.MaxValue;
				return DateArithmetic.Min(minTaskEndTime, minGridTaskEndTime);
			}
		}
	}
}
