/*
 * Builds a tree of TestPerfDataRow from a PerfTracker's activity tree, with one row per activity.
 * Children are visited in start order, and any unaccounted gap longer than 40 ms becomes an extra
 * row. Each row gets a significance, which is its share of the parent's span as a whole
 * percentage. _isWaitingInProcessingQueue persists across the walk and is never reset, so each
 * tree needs a fresh builder.
 */
using System;
using System.Linq;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.PerformanceTracking;

namespace nCrunch.Client.Model.PerformanceTracking
{
	public class PerformanceTreeBuilder
	{
		/// <summary>
		/// Id of the root row; gap rows are labelled as queue waiting only when their parent has
		/// this id.
		/// </summary>
		public const string _rootId = "0";
		/// <summary>
		/// Cleared once an activity whose name starts with "Prepare primary task" is reached, and
		/// never set again; root gaps before that point are labelled as queue waits.
		/// </summary>
		private bool _isWaitingInProcessingQueue = true;

		public TestPerfDataRow CreateRootRow(PerfTracker perfTracker, string testName)
		{
			perfTracker.EnsureTimesAreAligned();
			var root = createRow(perfTracker.RootActivity, perfTracker.RootActivity.Start, $"All steps required for the execution of {testName}", _rootId, 100);
			return root;
		}

		private TestPerfDataRow createRow(PerfActivity activity, DateTime start, string stepName, string id, int significance)
		{
			const int minimumImportantActivityMilliseconds = 40;

			if (activity.Name.StartsWith("Prepare primary task"))
				_isWaitingInProcessingQueue = false;

			var row = new TestPerfDataRow(id);
			row.Step = stepName;
			row.StartedAt = start.ToLocalTime();
			row.StoppedAt = activity.Stop.ToLocalTime();
			row.DurationTimeSpan = row.StoppedAt - row.StartedAt;
			row.Significance = significance;

			if (activity.Children.Count > 0)
			{
				var lastChildStop = start;
				var orderedChildActivities = activity.Children.OrderBy(c => c.Start).ToArray();

				for (int i = 0; i < orderedChildActivities.Length; i++)
				{
					var child = orderedChildActivities[i];
					// Children that end before the possibly clipped start are dropped, and those
					// that start earlier are clipped to it.
					if (child.Stop < start)
						continue;

					var childStart = child.Start >= start ? child.Start : start;

					if ((childStart - lastChildStop).TotalMilliseconds > minimumImportantActivityMilliseconds)
						row.ChildRows.Add(createGapRow(row.Id, i, lastChildStop, childStart, computeSignificance(start, activity.Stop, lastChildStop, childStart)));

					// Significance example: a parent spanning 0–1000 ms and a child spanning
					// 200–500 ms give 300 * 100 / 1000 = 30.
					row.ChildRows.Add(createRow(child, childStart, child.Name, id + "\0" + i, computeSignificance(start, activity.Stop, childStart, child.Stop)));
					// Max stops the marker from moving back when a child ends inside an earlier,
					// longer one, so overlapping children produce no gap rows.
					lastChildStop = child.Stop.Max(lastChildStop);
				}

				if ((activity.Stop - lastChildStop).TotalMilliseconds > minimumImportantActivityMilliseconds)
					row.ChildRows.Add(createGapRow(row.Id, orderedChildActivities.Length, lastChildStop, activity.Stop, computeSignificance(start, activity.Stop, lastChildStop, activity.Stop)));
			}

			return row;
		}

		private int computeSignificance(DateTime parentStart, DateTime parentStop, DateTime childStart, DateTime childStop)
		{
			var parentAbsoluteDuration = (parentStop - parentStart).Ticks;
			var childAbsoluteDuration = (childStop - childStart).Ticks;
			// A zero-length parent yields 0 instead of dividing by zero.
			return parentAbsoluteDuration == 0 ? 0 : Convert.ToInt32((childAbsoluteDuration * 100) / parentAbsoluteDuration);
		}

		private TestPerfDataRow createGapRow(string parentId, int index, DateTime gapStart, DateTime gapStop, int significance)
		{
			// Gap ids use "-" while child ids use a null character separator, so the two kinds
			// cannot collide under one parent.
			return new TestPerfDataRow(parentId + "-" + index)
			{
				Step = _isWaitingInProcessingQueue && parentId == _rootId ? "Waiting in processing queue" : "(not specified)",
				StartedAt = gapStart.ToLocalTime(),
				StoppedAt = gapStop.ToLocalTime(),
				DurationTimeSpan = gapStop - gapStart,
				Significance = significance
			};
		}
	}
}
