/*
 * Event carrying the file path and line at which the Rider side should set a temporary breakpoint;
 * it supplies no summary text.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.RiderIntegration.Debugger;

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
