/*
 * Places a coverage popup window at the given top and 20 pixels right of the point, for example X
 * 300 gives Left 320, shows it, makes it topmost and activates it. CloseOnDeactivate stays off
 * during these steps and is turned on afterwards.
 */
using System.Drawing;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public class RiderPopupShower : IPopupShower
    {
        public void SetupAndShow(Point position, CoveragePopupWindow coveragePopupWindow, int top, bool isFakeShow)
        {
            coveragePopupWindow.CloseOnDeactivate = false;
            coveragePopupWindow.Top = top;
            coveragePopupWindow.Left = position.X + 20;
            coveragePopupWindow.Show();
            coveragePopupWindow.TopMost = true;
            coveragePopupWindow.Activate();
            coveragePopupWindow.CloseOnDeactivate = true;
        }
    }
}
