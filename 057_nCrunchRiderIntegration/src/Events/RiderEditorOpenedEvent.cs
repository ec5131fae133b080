/*
 * Reports an opened editor with its file name, content, line height and identifying Guid. The file
 * name is the event summary.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderEditorOpenedEvent : RiderSharedEvent
{
	public double LineHeight { get; }
	public Guid EditorGuid { get; }
	public string Content { get; }
	public string FileName { get; }

	public RiderEditorOpenedEvent(string fileName, string content, double lineHeight, Guid editorGuid)
	{
		LineHeight = lineHeight;
		EditorGuid = editorGuid;
		Content = content;
		FileName = fileName;
	}

	protected override string GetEventSummary() =>
		FileName;
}
