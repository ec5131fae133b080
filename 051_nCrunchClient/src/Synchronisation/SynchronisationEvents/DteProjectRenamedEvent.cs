/*
 * Shared event carrying a project file's old and new paths; the summary reads "From: old, To:
 * new", e.g. "From: a.csproj, To: b.csproj".
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public class DteProjectRenamedEvent : SharedEvent
	{
		public DteProjectRenamedEvent(FilePath oldProjectFilePath, FilePath newProjectFilePath)
		{
			OldProjectFilePath = oldProjectFilePath;
			NewProjectFilePath = newProjectFilePath;
		}

		public FilePath OldProjectFilePath { get; private set; }
		public FilePath NewProjectFilePath { get; private set; }

		protected override string GetEventSummary()
		{
			return "From: " + OldProjectFilePath + ", To: " + NewProjectFilePath;
		}
	}
}
