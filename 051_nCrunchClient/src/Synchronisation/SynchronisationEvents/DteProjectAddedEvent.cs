/*
 * Shared event naming one project file as added; its summary is the string form of that path.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public class DteProjectAddedEvent : RiderSharedEvent
	{
		public DteProjectAddedEvent(FilePath projectFilePath)
		{
			ProjectFilePath = projectFilePath;
		}

		public FilePath ProjectFilePath { get; private set; }

		protected override string GetEventSummary()
		{
			return ProjectFilePath.ToString();
		}
	}
}
