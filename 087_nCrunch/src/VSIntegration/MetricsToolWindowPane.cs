/*
 * Wraps MetricsTreeWindow in a tool window pane. Its only own member is the bitmap index override.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.MetricsTree;
using nCrunch.VSIntegration.WindowPanes;

namespace nCrunch.VSIntegration
{
    [Guid("4E0252E6-905C-4466-B94E-C0B946FDA83C")]
    public class MetricsToolWindowPane : CrunchToolWindowPane<MetricsTreeWindow>
    {
        protected override int GetBitmapIndex()
        {
            // A constant, so this pane always reports the same bitmap index.
            return 4;
        }
    }
}
