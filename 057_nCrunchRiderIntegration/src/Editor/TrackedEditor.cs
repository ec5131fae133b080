namespace nCrunch.RiderIntegration.Editor;

/// <summary>
/// An editor open in Rider: its document, whose coverage markers follow the engine's results.
/// </summary>
public class TrackedEditor : IEditorDocument
{
	private readonly string _content;

	public TrackedEditor(Guid editorGuid, FilePath documentFilePath, string content)
	{
		EditorGuid = editorGuid;
		DocumentFilePath = documentFilePath;
		_content = content;
		Document = new EditorDocument(this, new RiderEditorWindowLineTrackerFactory());
	}

	public Guid EditorGuid { get; }

	public FilePath DocumentFilePath { get; }

	public EditorDocument Document { get; }

	/// <summary>
	/// The content Rider sent when the editor opened.
	/// </summary>
	public UpdatedEditorContent GetWindowBufferContent()
	{
		return new UpdatedEditorContent(_content);
	}

	/// <summary>
	/// Rider draws the markers itself, from the document's marker set.
	/// </summary>
	public void UpdateMarkers()
	{
	}

	/// <summary>
	/// As a plain editor window (no RDI overlay open), nothing is added to a marker's context.
	/// </summary>
	public void PrepareCommandContext(CommandContext context)
	{
	}
}
