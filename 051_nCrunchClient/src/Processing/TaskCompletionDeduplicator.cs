/*
 * Records, per component unique name, the highest snapshot version seen so far, so that only the
 * first report of a newer version counts as primary. The whole record is cleared whenever an
 * EngineEnabledEvent arrives.
 */
using System.Collections.Generic;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.Client.Processing
{
	internal class TaskCompletionDeduplicator
	{
		private readonly IDictionary<ComponentUniqueName, int> _lastSnapshotVersionByComponent = new Dictionary<ComponentUniqueName, int>();

		public TaskCompletionDeduplicator()
		{
			EventRouter.SubscribeTo<EngineEnabledEvent>( e =>
			{
				_lastSnapshotVersionByComponent.Clear();
			} );
		}

		public bool CheckIfPrimaryEventShouldBePublished( SnapshotComponent component, int snapshotVersion )
		{
			int lastSnapshotVersion;
			// Example: with 5 recorded, version 6 returns true and records 6, while a repeated 6
			// or a 4 returns false. A component not yet recorded always returns true.
			if( !_lastSnapshotVersionByComponent.TryGetValue( component.UniqueName, out lastSnapshotVersion ) || lastSnapshotVersion < snapshotVersion )
			{
				_lastSnapshotVersionByComponent[ component.UniqueName ] = snapshotVersion;
				return true;
			}

			return false;
		}
	}
}
