/*
 * Creates tracking points by placing a zero-width line marker in TextLines at a given position.
 * TextLines must be assigned before any point is created.
 */
using Microsoft.VisualStudio.TextManager.Interop;

namespace nCrunch.VSAddIn.UI
{
    public class TextTrackingPointFactory : ITextTrackingPointFactory
    {
        public TextTrackingPoint CreateTrackingPointForLine(int lineIndex, int charIndex)
        {
            IVsTextLineMarker[] result = new IVsTextLineMarker[1];
            // The start and end are the same position, so the marker is zero width. The HRESULT is
            // not checked; only the output slot is.
            TextLines.CreateLineMarker(0, lineIndex, charIndex, lineIndex, charIndex, null, result);
            // Returns null when no marker was produced.
            if (result[0] == null) return null;

            TextTrackingPoint trackedPoint = new TextTrackingPoint();
            trackedPoint.SetTrackingPoint(result[0]);

            return trackedPoint;
        }

        public IVsTextLines TextLines { get; set; }
    }
}
