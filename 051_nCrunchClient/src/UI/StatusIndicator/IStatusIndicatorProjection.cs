/*
 * Holds progress point, total and remaining time, projection points and a build failure flag, each
 * readable and settable.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Client.UI.StatusIndicator
{
	public interface IStatusIndicatorProjection
	{
		int ProgressPoint { get; set; }

		TimeSpan TotalExecutionTime { get; set; }

		TimeSpan TimeRemaining { get; set; }

		IList<ProjectionPoint> ProjectionPoints { get; set; }

		bool BuildFailure { get; set; }
    }
}
