/*
 * Routed event that tells that the mouse has left a coverage marker in a Rider document, keyed by
 * document path. Its mouse abstraction has no button pressed, no changed button, zero positions
 * and a zero window handle.
 */
using System;
using System.Windows;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.WpfUI
{
    public class RiderMarkerMouseLeaveEvent : RiderSharedEvent
    {
        public FilePath DocumentFilePath { get; }
        public int Line { get; }

        public RiderMarkerMouseLeaveEvent(FilePath documentFilePath, int line)
        {
            Line = line;
            DocumentFilePath = documentFilePath;
        }

        protected override string GetEventSummary()
        {
            return DocumentFilePath.ToStringWithNullTolerance();
        }

        public override object Key => DocumentFilePath;

        /// <summary>
        /// A new neutral abstraction is built on each read: all buttons Released, changed button
        /// None, both points at (0, 0), handle IntPtr.Zero.
        /// </summary>
        public IMouseButtonEventAbstraction MouseButtonEvent =>
            new RiderMouseButtonEventAbstraction(MouseButtonStateAbstraction.Released, MouseButtonStateAbstraction.Released, MouseButtonStateAbstraction.Released,
                MouseButtonAbstraction.None, new Point(0, 0), new Point(0,0), IntPtr.Zero);
    }
}
