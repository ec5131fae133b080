/*
 * Builds TextTrackingPoint objects at a given line and character index within the settable
 * IVsTextLines buffer.
 */
namespace nCrunch.VSAddIn.UI
{
    using Microsoft.VisualStudio.TextManager.Interop;
    public interface ITextTrackingPointFactory
    {
        TextTrackingPoint CreateTrackingPointForLine(int lineIndex, int charIndex);
        Microsoft.VisualStudio.TextManager.Interop.IVsTextLines TextLines { get; set; }
    }
}
