namespace nCrunch.RiderIntegration.Editor.Rdi;

/// <summary>
/// The RDI overlay of an editor open in Rider. Its text canvas is drawn off screen for Rider to
/// show, so Rider's mouse events are replayed onto it (RiderRdiEditorMouseHandler).
/// </summary>
public class RiderRdiEditor
{
	public RiderRdiEditor(TrackedEditor trackedEditor)
	{
		TrackedEditor = trackedEditor;
	}

	public TrackedEditor TrackedEditor { get; }

	/// <summary>
	/// Null until the overlay has been laid out.
	/// </summary>
	public RdiObservableCanvas TextWindowCanvas { get; set; }

	/// <summary>
	/// Set when the mouse has acted on the overlay: its rendering for Rider is then out of date.
	/// </summary>
	public bool RenderingRequested { get; private set; }

	public void ShouldBeRendering()
	{
		RenderingRequested = true;
	}
}
