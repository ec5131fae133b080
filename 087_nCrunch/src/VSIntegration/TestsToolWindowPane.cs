/*
 * Wraps TestsWindow in a tool window pane. It differs from the generic base class only in its
 * bitmap index.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI.TestTree;
using nCrunch.VSIntegration.WindowPanes;

namespace nCrunch.VSIntegration
{
    [Guid("6DA21F7A-58DB-45CE-8A78-22E8FF00CB95")]
    public class TestsToolWindowPane : CrunchToolWindowPane<TestsWindow>
    {
        protected override int GetBitmapIndex()
        {
            // Zero, the lowest index among the six panes.
            return 0;
        }
    }
}
