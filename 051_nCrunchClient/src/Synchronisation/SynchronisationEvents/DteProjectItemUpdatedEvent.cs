/*
 * Shared event carrying a project item's path, its new editor content, and a line map from the
 * previous content, all delivered together; the summary shows only the path.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public class DteProjectItemUpdatedEvent : SharedEvent
	{
		public DteProjectItemUpdatedEvent(FilePath projectItemFilePath, UpdatedEditorContent newContent, IdentifiableLineMap lineMapFromPreviousContent)
		{
			ProjectItemFilePath = projectItemFilePath;
			NewContent = newContent;
			LineMapFromPreviousContent = lineMapFromPreviousContent;
		}

		public FilePath ProjectItemFilePath { get; private set; }
		public UpdatedEditorContent NewContent { get; private set; }
		public IdentifiableLineMap LineMapFromPreviousContent { get; private set; }

		protected override string GetEventSummary()
		{
			return ProjectItemFilePath.ToString();
		}
	}
}
