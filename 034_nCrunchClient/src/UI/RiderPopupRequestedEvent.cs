#if NCRUNCH1491_OR_GREATER
using System;
using System.Drawing;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI
{
    public class RiderPopupRequestedEvent : SharedEvent
    {
        public RiderPopupRequestedEvent(CoverageMarker marker, Point position, IntPtr parentWindow, SelectedDocumentLine documentLine)
        {
            Marker = marker;
            Position = position;
            ParentWindow = parentWindow;
            DocumentLine = documentLine;
        }

        public SelectedDocumentLine DocumentLine { get; private set; }
        public CoverageMarker Marker { get; private set; }
        public Point Position { get; private set; }
        public IntPtr ParentWindow { get; private set; }

        protected override string GetEventSummary() => null;
    }
}
#endif
