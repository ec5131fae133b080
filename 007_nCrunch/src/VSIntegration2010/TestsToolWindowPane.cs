/*
 * Hosts TestsWindow as a tool window pane under its Guid attribute, using image 0 of the bitmap
 * strip.
 */
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSIntegration2010
{
    [System.Runtime.InteropServices.Guid("6DA21F7A-58DB-45CE-8A78-22E8FF00CB95")]
    public class TestsToolWindowPane : CrunchToolWindowPane<TestsWindow>
    {
        protected override int GetBitmapIndex() { return 0; }
    }
}
