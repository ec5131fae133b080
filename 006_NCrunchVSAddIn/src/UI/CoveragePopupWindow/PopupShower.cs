using System.Drawing;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    /// <summary>
    /// Places a coverage popup below the clicked point in the IDE and shows it topmost and active. A fake show only
    /// lays the popup out at its place, so the first real show finds its contents measured.
    /// </summary>
    public class PopupShower : IPopupShower
    {
        public void SetupAndShow(Point position, CoveragePopupWindow coveragePopupWindow, int top, bool isFakeShow)
        {
            coveragePopupWindow.Top = top;
            coveragePopupWindow.Left = position.X;

            if (isFakeShow)
            {
                // Creating the handle lays the window out without making it visible.
                coveragePopupWindow.CreateControl();
                coveragePopupWindow.PerformLayout();
                return;
            }

            // Off during show, so the deactivation that Show and Activate can cause does not close the popup at once.
            coveragePopupWindow.CloseOnDeactivate = false;
            coveragePopupWindow.Show();
            coveragePopupWindow.TopMost = true;
            coveragePopupWindow.Activate();
            coveragePopupWindow.CloseOnDeactivate = true;
        }
    }
}
