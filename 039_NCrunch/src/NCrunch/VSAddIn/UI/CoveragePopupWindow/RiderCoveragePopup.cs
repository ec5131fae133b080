/*
 * A coverage popup whose window is a RiderCoveragePopupWindow; opening it binds the marker to that
 * window and then shows the window's context menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public class RiderCoveragePopup : CoveragePopup, IRiderCoveragePopup
    {
        protected override CoveragePopupWindow CreatePopupWindow(ImageList imageList)
        {
            return new RiderCoveragePopupWindow(this, imageList);
        }

        public void OpenPopup(CoverageMarker marker, Point position, IntPtr parentWindow, SelectedDocumentLine documentLine)
        {
            // ShowPopup receives the binding as a callback; the cast below relies on
            // CreatePopupWindow having built a RiderCoveragePopupWindow.
            ShowPopup(parentWindow, position, () =>
            {
                CoveragePopupWindow.BindToMarker(marker, parentWindow, position, documentLine);

                ((RiderCoveragePopupWindow)CoveragePopupWindow).ShowContextMenu();
            });
        }
    }
}
