/*
 * Event asking for the current-line menu. It carries the coverage marker, a position, the parent
 * window handle and the selected document line. GetEventSummary returns null, so the event
 * supplies no summary text.
 */
using System;
using System.Drawing;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI
{
    public class ShowCurrentLineMenuRequestedEvent : SharedEvent
    {
        public ShowCurrentLineMenuRequestedEvent(CoverageMarker marker, Point position, IntPtr parentWindow, SelectedDocumentLine documentLine)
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

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
