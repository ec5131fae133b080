/*
 * Shared event describing a mouse action on a Rider coverage marker: the document and line, a
 * window handle, screen and marker-relative coordinates, and a numeric button code. The document
 * path serves as both summary and key. MouseButtonEvent turns these values into the
 * IMouseButtonEventAbstraction used by the WPF marker code.
 */
using System;
using System.Windows;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Extensions;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.WpfUI
{
    public class RiderMarkerMouseEvent : RiderSharedEvent
    {
        public int Line { get; }
        public IntPtr Handle { get; }
        public int XOnScreen { get; }
        public int YOnScreen { get; }
        public int XOnMarker { get; }
        public int YOnMarker { get; }
        public int Button { get; }

        public RiderMarkerMouseEvent(FilePath documentFilePath, int line, IntPtr handle, int xOnScreen, int yOnScreen, int xOnMarker, int yOnMarker, int button)
        {
            Line = line;
            Handle = handle;
            XOnScreen = xOnScreen;
            YOnScreen = yOnScreen;
            XOnMarker = xOnMarker;
            YOnMarker = yOnMarker;
            Button = button;
            DocumentFilePath = documentFilePath;
        }

        public FilePath DocumentFilePath { get; }

        protected override string GetEventSummary() => DocumentFilePath.ToStringWithNullTolerance();

        /// <summary>
        /// Events for the same document share one key.
        /// </summary>
        public override object Key => DocumentFilePath;

        /// <summary>
        /// A new abstraction is built on each access. Button code 1 means the left button is
        /// pressed and changed, code 3 means the right button, and any other code leaves every
        /// button released with Unknown as the changed button. The middle button is reported as
        /// released in every case. For example, code 3 gives right Pressed, left Released and
        /// changed Right, with marker coordinates as the relative position and screen coordinates
        /// as the screen position.
        /// </summary>
        public IMouseButtonEventAbstraction MouseButtonEvent => new RiderMouseButtonEventAbstraction(
            Button == 3 ? MouseButtonStateAbstraction.Pressed : MouseButtonStateAbstraction.Released,
            MouseButtonStateAbstraction.Released,
            Button == 1 ? MouseButtonStateAbstraction.Pressed : MouseButtonStateAbstraction.Released,
            Button == 1 ? MouseButtonAbstraction.Left : Button == 3 ? MouseButtonAbstraction.Right : MouseButtonAbstraction.Unknown, 
            new System.Windows.Point(XOnMarker, YOnMarker), 
            new System.Windows.Point(XOnScreen, YOnScreen),
            Handle);
    }
}
