/*
 * Event carrying what is needed to show an exception popup: the tests by name, the coverage
 * marker, a position, the parent window handle and the selected document line. Each value is set
 * once in the constructor and can only be read afterwards, and the event gives no summary text.
 */
using nCrunch.Client.UI.CoveragePopupWindow;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace nCrunch.Client.UI
{
    public class ExceptionPopupRequestedEvent : SharedEvent
    {
        public ExceptionPopupRequestedEvent(Dictionary<TestName, ExceptionPopupTest> testsByName, CoverageMarker marker, Point position, IntPtr parentWindow, SelectedDocumentLine documentLine)
        {
            Marker = marker;
            Position = position;
            ParentWindow = parentWindow;
            TestsByName = testsByName;
            DocumentLine = documentLine;
        }

        public SelectedDocumentLine DocumentLine { get; private set; }
        public Dictionary<TestName, ExceptionPopupTest> TestsByName { get; private set; }
        public CoverageMarker Marker { get; private set; }
        public Point Position { get; private set; }
        public IntPtr ParentWindow { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
