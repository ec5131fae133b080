/*
 * Shared event naming a removed project file; SolutionFileSynchroniser publishes one for each
 * project dropped from the solution file.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public class DteProjectRemovedEvent : RiderSharedEvent
	{
		public DteProjectRemovedEvent(FilePath projectFilePath)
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
