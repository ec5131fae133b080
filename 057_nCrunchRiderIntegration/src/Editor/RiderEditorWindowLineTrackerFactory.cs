/*
 * Gives each new line tracker its own RiderDocumentTrackingManager for mapping edits.
 */
using nCrunch.Client;

namespace nCrunch.RiderIntegration.Editor;

public class RiderEditorWindowLineTrackerFactory : IEditorWindowLineTrackerFactory
{
    public EditorWindowLineTracker Create()
    {
        return new EditorWindowLineTracker(new RiderDocumentTrackingManager());
    }
}
