/*
 * Builds editor line trackers. Each Create call gives a tracker its own new
 * VsTrackingPointManager, and all of those managers share the one tracking point factory.
 */
using nCrunch.Client;

namespace nCrunch.VSAddIn.UI
{
    public class VsEditorWindowLineTrackerFactory : IEditorWindowLineTrackerFactory
    {
        private readonly ITextTrackingPointFactory _trackingPointFactory;

        public VsEditorWindowLineTrackerFactory(ITextTrackingPointFactory trackingPointFactory)
        {
            _trackingPointFactory = trackingPointFactory;
        }

        public EditorWindowLineTracker Create()
        {
            return new EditorWindowLineTracker(new VsTrackingPointManager(_trackingPointFactory));
        }
    }
}
