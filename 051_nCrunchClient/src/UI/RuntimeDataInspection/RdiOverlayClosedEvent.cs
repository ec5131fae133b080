/*
 * Event reporting that an overlay has closed. It is keyed by document path, and the tracker uses
 * its frame request id to stop following that overlay.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiOverlayClosedEvent : RiderSharedEvent
    {
        public RdiOverlayClosedEvent(Guid frameRequestId, FilePath documentFilePath)
        {
            FrameRequestId = frameRequestId;
            DocumentFilePath = documentFilePath;
        }

        public Guid FrameRequestId { get; }
        public FilePath DocumentFilePath { get; }

        protected override string GetEventSummary() => FrameRequestId.ToString();

        public override object Key => DocumentFilePath;
    }
}
