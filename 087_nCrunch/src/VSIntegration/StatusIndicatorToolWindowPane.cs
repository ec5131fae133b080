/*
 * Wraps StatusIndicatorWindow in a tool window pane, and gives the generic base class a fixed
 * bitmap index.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.StatusIndicator;
using nCrunch.VSIntegration.WindowPanes;

namespace nCrunch.VSIntegration
{
    /// <summary>
    /// GuidAttribute from System.Runtime.InteropServices gives this pane class an explicit, stable
    /// identity.
    /// </summary>
    [Guid("4963BEA4-8A53-46F0-912F-7536594A8767")]
    public class StatusIndicatorToolWindowPane : CrunchToolWindowPane<StatusIndicatorWindow>
    {
        protected override int GetBitmapIndex()
        {
            return 5;
        }
    }
}
