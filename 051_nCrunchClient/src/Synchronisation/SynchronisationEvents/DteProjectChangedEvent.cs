/*
 * Shared event reporting a change to one project file, together with the source of the change and,
 * when the caller has it, the new project XML.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.ChangeTracking;
using nCrunch.Compiler;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public class DteProjectChangedEvent : RiderSharedEvent
	{
		/// <summary>
		/// NewProjectXml stays null unless the caller passes it, so consumers must handle a change
		/// that arrives without XML.
		/// </summary>
		public DteProjectChangedEvent(FilePath projectFilePath, ProjectChangeSource projectChangeSource, BuildXml newProjectXml = null)
		{
			ProjectFilePath = projectFilePath;
			NewProjectXml = newProjectXml;
			ProjectChangeSource = projectChangeSource;
		}

		public ProjectChangeSource ProjectChangeSource { get; private set; }
		public FilePath ProjectFilePath { get; private set; }
		public BuildXml NewProjectXml { get; private set; }

		protected override string GetEventSummary()
		{
			return ProjectFilePath.ToString();
		}
	}
}
