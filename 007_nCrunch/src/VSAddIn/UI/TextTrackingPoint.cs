/*
 * Caches the start line and character of a Visual Studio text line marker. Refresh re-reads the
 * marker's current span, so the cached position follows edits made to the document.
 */
using Microsoft.VisualStudio.TextManager.Interop;

namespace nCrunch.VSAddIn.UI
{
    public class TextTrackingPoint
    {
        private IVsTextLineMarker _point;

        private int _lineIndex;

        private int _charIndex;

        public void SetTrackingPoint(IVsTextLineMarker point)
        {
            _point = point;
            Refresh();
        }

        public void Refresh()
        {
            if (_point == null) return;

            var spans = new TextSpan[1];
            _point.GetCurrentSpan(spans);
            _lineIndex = spans[0].iStartLine;
            _charIndex = spans[0].iStartIndex;
        }

        public int LineIndex
        {
            get { return _lineIndex; }
            // A value set here holds only until the next Refresh overwrites it from the marker.
            set { _lineIndex = value; }
        }

        public int CharIndex
        {
            get { return _charIndex; }
            set { _charIndex = value; }
        }
    }
}
