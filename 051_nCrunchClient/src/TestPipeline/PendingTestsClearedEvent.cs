/*
 * Routed event that reports pending tests were cleared for a set of snapshot components,
 * summarised as their string forms joined by semicolons.
 */
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.Client.TestPipeline
{
	public class PendingTestsClearedEvent : RoutedEvent
	{
		public SnapshotComponent[] Components { get; private set; }

		public PendingTestsClearedEvent(SnapshotComponent[] relevantComponents)
		{
			Components = relevantComponents;
		}

		protected override string GetEventSummary()
		{
			return Components.JoinAsStrings(";");
		}
	}
}
