/*
 * Hosts RdiStorageInspectorWindow as a Visual Studio tool window pane under its Guid attribute,
 * using image 5 of the shared bitmap strip.
 */
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.ProcessingQueue;
using nCrunch.VSAddIn.UI.RuntimeDataInspection;
using nCrunch.VSAddIn.UI.StatusIndicator;

namespace nCrunch.VSIntegration2010
{
    [System.Runtime.InteropServices.Guid("c76b1316-7041-450f-aaed-53a179fdf543")]
    public class RdiStorageInspectorWindowPane : CrunchToolWindowPane<RdiStorageInspectorWindow>
    {
        protected override int GetBitmapIndex() { return 5; }
    }
}
