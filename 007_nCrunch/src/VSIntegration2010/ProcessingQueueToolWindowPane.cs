/*
 * Hosts ProcessingQueueWindow as a tool window pane under its Guid attribute, using image 2 of the
 * bitmap strip.
 */
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.ProcessingQueue;

namespace nCrunch.VSIntegration2010
{
    [System.Runtime.InteropServices.Guid("BFEB5A3B-C436-4D71-9450-FAC7C527AB92")]
    public class ProcessingQueueToolWindowPane : CrunchToolWindowPane<ProcessingQueueWindow>
    {
        protected override int GetBitmapIndex() { return 2; }
    }
}
