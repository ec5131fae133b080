/*
 * Creates line and character tracking points against the text buffer currently assigned.
 */
using Microsoft.VisualStudio.TextManager.Interop;

namespace nCrunch.VSAddIn.UI
{
	public interface ITextTrackingPointFactory
	{
		TextTrackingPoint CreateTrackingPointForLine(int lineIndex, int charIndex);
		IVsTextLines TextLines { get; set; }
	}
}
