/*
 * Holds one point of a projection: the progress fraction, the chance of a green build and whether
 * the related task was already processed; progress starts as elapsed time and is turned into a
 * fraction of the total run time later.
 */
using System;

namespace nCrunch.Client.UI.StatusIndicator
{
	public class ProjectionPoint
	{
		private TimeSpan _timeElapsed;

		public static ProjectionPoint CreateTaskRelatedPoint(ProjectedTask relatedTask, TimeSpan timeElapsed, decimal chanceOfGreenBuildPercentage)
		{
			return new ProjectionPoint
			{
				HasBeenProcessed = relatedTask.IsProcessed,
				_timeElapsed = timeElapsed,
				ChanceOfGreenBuildPercentage = chanceOfGreenBuildPercentage
			};
		}

		public static ProjectionPoint CreateInitialPoint(decimal totalPotentialRisk, decimal riskContributionOfEntireQueue)
		{
            return new ProjectionPoint
			{
				ChanceOfGreenBuildPercentage = totalPotentialRisk == 0 ? 1.0m : 1.0m - (Math.Min(riskContributionOfEntireQueue, totalPotentialRisk) / totalPotentialRisk),
				ProgressPercentage = 0.0m,
				HasBeenProcessed = true
			};
		}

		public static ProjectionPoint CreateNoDataPoint()
		{
			return new ProjectionPoint
			{
				ChanceOfGreenBuildPercentage = 1.0m,
				ProgressPercentage = 1.0m,
				HasBeenProcessed = true
			};
		}

		public void OverlapWithPoint(ProjectionPoint point)
		{
			ChanceOfGreenBuildPercentage = point.ChanceOfGreenBuildPercentage;
			// Takes the other point's chance; the merged point counts as processed if the other
			// sits at zero progress, or if both were processed.
			HasBeenProcessed = point.ProgressPercentage == 0.0m || (HasBeenProcessed && point.HasBeenProcessed);
		}

		public void CalculateProgressPercentageFromTimeElapsed(TimeSpan totalExecutionTime)
		{
			// Example: 30s elapsed of a 120s total gives 0.25; a zero total gives 1 (complete).
			ProgressPercentage = totalExecutionTime.Ticks == 0 ? 1.0m : (decimal)_timeElapsed.Ticks / totalExecutionTime.Ticks;
		}

	    public decimal ProgressPercentage { get; private set; }
	    public decimal ChanceOfGreenBuildPercentage { get; private set; }
	    public bool HasBeenProcessed { get; private set; }
	}
}
