/*
 * Event that carries a document path plus a line and column to request a jump to that position.
 * The column defaults to 1 when omitted.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class JumpToDocumentLineRequestedEvent : RiderSharedEvent
    {
        public JumpToDocumentLineRequestedEvent(FilePath documentFilePath, int lineNumber, int columnNumber = 1)
        {
            DocumentFilePath = documentFilePath;
            LineNumber = lineNumber;
            ColumnNumber = columnNumber;
        }

        public FilePath DocumentFilePath { get; private set; }
        public int LineNumber { get; private set; }
        public int ColumnNumber { get; private set; }

        protected override string GetEventSummary()
        {
            // The summary is null when no path is set; otherwise it is the path and line joined by
            // a colon, as in path:42. The column is left out.
            return DocumentFilePath == null ? null : DocumentFilePath + ":" + LineNumber;
        }
    }
}
