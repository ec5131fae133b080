/*
 * Creates tracking points at a line and character index within the text lines assigned through
 * TextLines.
 */
using Microsoft.VisualStudio.TextManager.Interop;

namespace nCrunch.VSAddIn.UI
{
    public interface ITextTrackingPointFactory
    {
        TextTrackingPoint CreateTrackingPointForLine(
            int lineIndex,
            int charIndex);
        IVsTextLines TextLines { get; set; }
    }
}
