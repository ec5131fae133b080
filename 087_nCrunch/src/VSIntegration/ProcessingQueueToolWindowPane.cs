/*
 * Wraps ProcessingQueueWindow in a tool window pane. Everything except the bitmap index comes from
 * the generic base class.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.ProcessingQueue;
using nCrunch.VSIntegration.WindowPanes;

namespace nCrunch.VSIntegration
{
    [Guid("BFEB5A3B-C436-4D71-9450-FAC7C527AB92")]
    public class ProcessingQueueToolWindowPane : CrunchToolWindowPane<ProcessingQueueWindow>
    {
        protected override int GetBitmapIndex()
        {
            // Index 2 of the six values, 0 to 5, used across these panes.
            return 2;
        }
    }
}
