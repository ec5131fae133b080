/*
 * Carries what a corner popup is to show: label wrappers, content text, and a width and height.
 * All are set by the constructor. Content, Width and Height can be reassigned afterwards, but
 * Labels cannot.
 */
using nCrunch.RiderIntegration.CornerPopupWindow;

namespace nCrunch.RiderIntegration.Events.RiderCornerPopup;

public class RiderCornerPopupShowEvent : RiderSharedEvent {
	public string Content { get; set; }
	public List<RiderCornerPopupWindow.LabelWrapper> Labels { get; }
	public int Width { get; set; }
	public int Height { get; set; }

	public RiderCornerPopupShowEvent(List<RiderCornerPopupWindow.LabelWrapper> labels, string content, int width, int height) {
		Labels  = labels;
		Content = content;
		Width   = width;
		Height  = height;
	} 
	protected override string GetEventSummary()
	{
		return null;
	}
} 
