/*
 * Shared event naming one project file as unloaded; its summary is the string form of that path.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public class DteProjectUnloadedEvent : SharedEvent
	{
		public DteProjectUnloadedEvent(FilePath projectFilePath)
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
