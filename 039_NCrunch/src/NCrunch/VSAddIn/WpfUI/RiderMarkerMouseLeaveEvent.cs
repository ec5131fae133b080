/*
 * Shared event for the pointer leaving a Rider coverage marker, identified by document and line
 * and keyed by the document path.
 */
using System;
using System.Windows;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Extensions;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.WpfUI
{
    public class RiderMarkerMouseLeaveEvent : RiderSharedEvent
    {
        public int Line { get; }

        public RiderMarkerMouseLeaveEvent(FilePath documentFilePath, int line)
        {
            Line = line;
            DocumentFilePath = documentFilePath;
        }

        public FilePath DocumentFilePath { get; }

        protected override string GetEventSummary() => DocumentFilePath.ToStringWithNullTolerance();

        /// <summary>
        /// The same key as RiderMarkerMouseEvent for the same document.
        /// </summary>
        public override object Key => DocumentFilePath;

        /// <summary>
        /// A leave carries no input data: all buttons are released, the changed button is None,
        /// both points are (0,0) and the handle is zero.
        /// </summary>
        public IMouseButtonEventAbstraction MouseButtonEvent => new RiderMouseButtonEventAbstraction(
            MouseButtonStateAbstraction.Released, 
            MouseButtonStateAbstraction.Released, 
            MouseButtonStateAbstraction.Released,
            MouseButtonAbstraction.None, 
            new System.Windows.Point(), 
            new System.Windows.Point(),
            IntPtr.Zero);
    }
}
