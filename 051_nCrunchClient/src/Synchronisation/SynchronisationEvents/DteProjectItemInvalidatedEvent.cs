/*
 * Shared event naming one project item file as invalidated; the item's path is both its only
 * payload and its summary.
 */
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public class DteProjectItemInvalidatedEvent : SharedEvent
	{
		public DteProjectItemInvalidatedEvent(FilePath projectItemFilePath)
		{
			ProjectItemFilePath = projectItemFilePath;
		}

		public FilePath ProjectItemFilePath { get; private set; }

		protected override string GetEventSummary()
		{
			return ProjectItemFilePath.ToString();
		}
	}
}
