/*
 * Hosts MetricsTreeWindow as a Visual Studio tool window pane under its Guid attribute, using
 * image 4 of the bitmap strip.
 */
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.MetricsTree;
using nCrunch.VSAddIn.UI.ProcessingQueue;

namespace nCrunch.VSIntegration2010
{
    [System.Runtime.InteropServices.Guid("4E0252E6-905C-4466-B94E-C0B946FDA83C")]
    public class MetricsToolWindowPane : CrunchToolWindowPane<MetricsTreeWindow>
    {
        protected override int GetBitmapIndex() { return 4; }
    }
}
