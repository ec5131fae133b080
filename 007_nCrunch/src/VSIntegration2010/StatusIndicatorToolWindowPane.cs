/*
 * Hosts StatusIndicatorWindow as a Visual Studio tool window pane under its Guid attribute, using
 * image 5 of the shared bitmap strip.
 */
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.ProcessingQueue;
using nCrunch.VSAddIn.UI.StatusIndicator;

namespace nCrunch.VSIntegration2010
{
    [System.Runtime.InteropServices.Guid("4963BEA4-8A53-46F0-912F-7536594A8767")]
    public class StatusIndicatorToolWindowPane : CrunchToolWindowPane<StatusIndicatorWindow>
    {
        protected override int GetBitmapIndex() { return 5; }
    }
}
