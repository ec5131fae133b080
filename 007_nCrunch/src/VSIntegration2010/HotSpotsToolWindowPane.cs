/*
 * Hosts HotSpotsWindow as a tool window pane under its Guid attribute, using image 0 of the bitmap
 * strip.
 */
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.HotSpots;

namespace nCrunch.VSIntegration2010
{
    [System.Runtime.InteropServices.Guid("5E181628-52B8-462E-AB4A-E9F6B0C0E140")]
    public class HotSpotsToolWindowPane : CrunchToolWindowPane<HotSpotsWindow>
    {
        protected override int GetBitmapIndex() { return 0; }
    }
}
