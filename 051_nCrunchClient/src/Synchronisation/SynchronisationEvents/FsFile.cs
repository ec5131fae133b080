/*
 * Routed events for file-system changes to a file within a snapshot component. The abstract base
 * holds the component and the path, and three subclasses with no members of their own mark the
 * file as changed, deleted or created. The summary joins the component's unique name and the path
 * with a colon, e.g. "Lib:src/A.cs".
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public abstract class FsFileEvent : RoutedEvent
	{
		protected FsFileEvent(SnapshotComponent component, FilePath filePath)
		{
			Component = component;
			FilePath = filePath;
		}

		public SnapshotComponent Component { get; private set; }
		public FilePath FilePath { get; private set; }

		protected override string GetEventSummary()
		{
			return Component.UniqueName + ":" + FilePath;
		}
	}

	public class FsFileChangedEvent : FsFileEvent
	{
		public FsFileChangedEvent(SnapshotComponent component, FilePath filePath)
			: base(component, filePath)
		{
		}
	}

	public class FsFileDeletedEvent : FsFileEvent
	{
		public FsFileDeletedEvent(SnapshotComponent component, FilePath filePath)
			: base(component, filePath)
		{
		}
	}

	public class FsFileCreatedEvent : FsFileEvent
	{
		public FsFileCreatedEvent(SnapshotComponent component, FilePath filePath)
			: base(component, filePath)
		{
		}
	}
}
