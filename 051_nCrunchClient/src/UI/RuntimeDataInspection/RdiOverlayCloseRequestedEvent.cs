/*
 * Event asking for a document's runtime data overlay to be closed; its key and its summary are
 * both the document path.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiOverlayCloseRequestedEvent : RiderSharedEvent
    {
        public RdiOverlayCloseRequestedEvent(FilePath documentFilePath)
        {
            DocumentFilePath = documentFilePath;
        }

        public FilePath DocumentFilePath { get; }

        public override object Key => DocumentFilePath;

        protected override string GetEventSummary() => DocumentFilePath.ToString();
    }
}
