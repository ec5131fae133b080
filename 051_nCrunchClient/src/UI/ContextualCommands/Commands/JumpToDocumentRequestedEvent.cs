/*
 * Event that carries only a document path, requesting that document. Its summary is the path text,
 * or null when the path is null.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class JumpToDocumentRequestedEvent : RiderSharedEvent
    {
        public JumpToDocumentRequestedEvent(FilePath documentFilePath)
        {
            DocumentFilePath = documentFilePath;
        }
        public FilePath DocumentFilePath { get; private set; }
        protected override string GetEventSummary()
        {
            return DocumentFilePath == null ? null : DocumentFilePath.ToString();
        }
    }
}
