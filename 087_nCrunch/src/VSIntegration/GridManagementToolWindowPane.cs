/*
 * Wraps DistributedProcessingWindow in a tool window pane, and overrides only the base class's
 * bitmap index.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSIntegration.WindowPanes;

namespace nCrunch.VSIntegration
{
    /// <summary>
    /// A fixed GUID that identifies this pane type. Each pane class here carries a different one.
    /// </summary>
    [Guid("AC01D77F-C48E-46D9-B8EA-59B1027F7547")]
    public class GridManagementToolWindowPane : CrunchToolWindowPane<DistributedProcessingWindow>
    {
        protected override int GetBitmapIndex()
        {
            return 1;
        }
    }
}
