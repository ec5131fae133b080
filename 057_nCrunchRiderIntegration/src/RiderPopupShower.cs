/*
 * Shows the coverage popup at the given top, 20 pixels right of the given point, on top of other
 * windows and activated.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;

namespace nCrunch.RiderIntegration
{
	public class RiderPopupShower : IPopupShower
	{
		public void SetupAndShow(Point position, CoveragePopupWindow coveragePopupWindow, int top, bool isFakeShow)
		{
			// Closing on deactivate stays off until the window is shown and activated, so those
			// steps cannot close it.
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
