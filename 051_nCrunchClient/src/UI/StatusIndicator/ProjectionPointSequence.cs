/*
 * Collects projection points in order. Once CalculateProgressPercentageFromTimeElapsed has turned
 * elapsed times into fractions, CombineStackedPoints merges the points that share the same
 * progress value. GetProgressPoint then finds the index of the current position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.Containers;

namespace nCrunch.Client.UI.StatusIndicator
{
	class ProjectionPointSequence
	{
		private readonly IList<ProjectionPoint> _points = new List<ProjectionPoint>();

		public void AppendPoint(ProjectionPoint point)
		{
			_points.Add(point);
		}

		public void CombineStackedPoints()
		{
			// Groups points by exact decimal progress, so progress must already be calculated for
			// the merge to make sense.
			var lookup = _points.ToLookup(k => k.ProgressPercentage);
			foreach(var points in lookup)
				if (points.Count() > 1)
				{
					// The first point of each group absorbs the later ones, so the final chance is
					// that of the last point in the group.
					var first = points.First();

					foreach (var other in points.Skip(1))
					{
						first.OverlapWithPoint(other);
						_points.Remove(other);
					}
				}
		}

		public IList<ProjectionPoint> Points => _points;

		public int GetProgressPoint()
		{
			// Index of the last processed point, assuming processed points come first; -1 when
			// none are processed.
			return _points.Count(p => p.HasBeenProcessed) - 1;
		}

		public void CalculateProgressPercentageFromTimeElapsed(TimeSpan totalExecutionTime)
		{
			_points.Do(p => p.CalculateProgressPercentageFromTimeElapsed(totalExecutionTime));
		}
	}
}
