/*
 * Reports that the mouse left the editor with this Guid, which is also Key.
 */
namespace nCrunch.RiderIntegration.Events;

public class RiderRdiMouseLeaveEvent : RiderSharedEvent
{
	public Guid EditorGuid { get; }

	public RiderRdiMouseLeaveEvent(Guid editorGuid)
	{
		EditorGuid = editorGuid;
	}

	protected override string GetEventSummary()
	{
		return null;
	}

	public override object Key => EditorGuid;
}
