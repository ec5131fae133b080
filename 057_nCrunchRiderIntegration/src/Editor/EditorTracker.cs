using nCrunch.Common.EventPiping;

namespace nCrunch.RiderIntegration.Editor;

/// <summary>
/// The editors open in Rider, by document: each is tracked from when Rider reports it opened
/// (RiderEditorOpenedEvent), and its document follows the engine's coverage from then on.
/// </summary>
public class EditorTracker
{
	public EditorTracker()
	{
		EventRouter.SubscribeTo<Events.RiderEditorOpenedEvent>(editorOpened, EventSubscriptionThread.UIThread);
	}

	public IDictionary<FilePath, TrackedEditor> Editors { get; } = new Dictionary<FilePath, TrackedEditor>();

	private void editorOpened(Events.RiderEditorOpenedEvent e)
	{
		var documentFilePath = FilePath.FromAbsolutePath(e.FileName);
		if (Editors.ContainsKey(documentFilePath))
			return;

		var trackedEditor = new TrackedEditor(e.EditorGuid, documentFilePath, e.Content);
		Editors[documentFilePath] = trackedEditor;
		trackedEditor.Document.Open();
	}
}
