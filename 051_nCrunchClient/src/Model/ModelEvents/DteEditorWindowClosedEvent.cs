/*
 * Shared event carrying the path of a closed editor document; its summary is that path's text, so
 * the path must be non-null when the summary is built.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Model.ModelEvents
{
    public class DteEditorWindowClosedEvent : SharedEvent
    {
        public DteEditorWindowClosedEvent(FilePath documentFilePath)
        {
            DocumentFilePath = documentFilePath;
        }

        public FilePath DocumentFilePath { get; private set; }

        protected override string GetEventSummary()
        {
            return DocumentFilePath.ToString();
        }
    }
}
