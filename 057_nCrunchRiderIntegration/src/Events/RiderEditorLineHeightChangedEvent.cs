/*
 * Reports a new line height for one document's editor. Key is overridden with the document path,
 * and the summary shows that path.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderEditorLineHeightChangedEvent : RiderSharedEvent
{
	public double LineHeight { get; }

	public RiderEditorLineHeightChangedEvent(FilePath documentFilePath, double lineHeight)
	{
		LineHeight = lineHeight;
		DocumentFilePath = documentFilePath;
	}

	public FilePath DocumentFilePath { get; }
	protected override string GetEventSummary()
	{
		// The null-tolerant conversion keeps the summary from throwing when no path is set.
		return DocumentFilePath.ToStringWithNullTolerance();
	}

	public override object Key => DocumentFilePath;
}
