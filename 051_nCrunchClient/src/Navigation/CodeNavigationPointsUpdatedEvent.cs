/*
 * Carries one batch of added and removed navigation points to EventRouter subscribers.
 * CodeNavigationIndexUpdate.Dispose passes in its own list instances, which are stored without
 * copying.
 */
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Navigation
{
	public class CodeNavigationPointsUpdatedEvent : SharedEvent
	{
		public CodeNavigationPointsUpdatedEvent( List<CodeNavigationPoint> addedPoints, List<CodeNavigationPoint> removedPoints )
		{
			AddedPoints = addedPoints;
			RemovedPoints = removedPoints;
		}

		public List<CodeNavigationPoint> AddedPoints { get; private set; }
		public List<CodeNavigationPoint> RemovedPoints { get; private set; }

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}
