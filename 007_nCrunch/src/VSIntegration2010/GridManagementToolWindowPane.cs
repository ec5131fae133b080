/*
 * Hosts DistributedProcessingWindow as a tool window pane under its Guid attribute, using image 1
 * of the bitmap strip.
 */
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.GridManagement;

namespace nCrunch.VSIntegration2010
{
    [System.Runtime.InteropServices.Guid("AC01D77F-C48E-46D9-B8EA-59B1027F7547")]
    public class GridManagementToolWindowPane : CrunchToolWindowPane<DistributedProcessingWindow>
    {
        protected override int GetBitmapIndex() { return 1; }
    }
}
