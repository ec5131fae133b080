/*
 * Collects navigation points that were added and removed during a using block. On Dispose it
 * publishes them through EventRouter as one CodeNavigationPointsUpdatedEvent. Callers fill the
 * exposed lists directly before disposal.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Navigation
{
	public class CodeNavigationIndexUpdate : IDisposable
	{
		private List<CodeNavigationPoint> _addedPoints;
		private List<CodeNavigationPoint> _removedPoints;

		public CodeNavigationIndexUpdate()
		{
			_addedPoints = new List<CodeNavigationPoint>();
			_removedPoints = new List<CodeNavigationPoint>();
		}

		public List<CodeNavigationPoint> AddedPoints => _addedPoints;
		public List<CodeNavigationPoint> RemovedPoints => _removedPoints;

		public void Dispose()
		{
			// Nothing is published when both lists are empty, so a scope with no changes raises no
			// event.
			if ( _addedPoints.Count > 0 || _removedPoints.Count > 0 )
				EventRouter.Publish( new CodeNavigationPointsUpdatedEvent( _addedPoints, _removedPoints ) );
		}
	}
}
