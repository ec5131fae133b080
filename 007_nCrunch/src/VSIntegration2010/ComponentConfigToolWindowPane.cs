/*
 * Hosts ConfigurationWindow as a Visual Studio tool window pane, identified by its Guid attribute
 * and shown with image 3 of the shared bitmap strip.
 */
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.ProcessingQueue;

namespace nCrunch.VSIntegration2010
{
    [System.Runtime.InteropServices.Guid("8BAFA59A-D812-4746-8428-E76A063CAFA3")]
    public class ComponentConfigToolWindowPane : CrunchToolWindowPane<ConfigurationWindow>
    {
        protected override int GetBitmapIndex() { return 3; }
    }
}
