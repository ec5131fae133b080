/*
 * Event that carries a document path and line number to Rider for setting a temporary breakpoint.
 * It is published by RiderDebugIntegration and provides no summary text.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.RiderIntegration.Debugger
{
    public class RiderSetBreakpoint : RiderSharedEvent
    {
        public FilePath DocumentFilePath { get; }
        public int LineNumber { get; }

        public RiderSetBreakpoint(FilePath documentFilePath, int lineNumber)
        {
            DocumentFilePath = documentFilePath;
            LineNumber = lineNumber;
        }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
