/*
 * Opens the frame-number popup: the window factory builds a frame selection window, and opening
 * the popup hands the frame details to that window through the callback given to ShowPopup.
 */
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.WpfUI.Rdi;
using System;
using System.Windows.Forms;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.Rdi
{
    public class RdiFrameSelectionPopup : CoveragePopup, IRdiFrameSelectionPopup
    {
        protected override CoveragePopupWindow.CoveragePopupWindow CreatePopupWindow(ImageList imageList)
        {
            return new RdiFrameSelectionPopupWindow(this);
        }

        public void OpenPopup(Point position, IntPtr parentWindow, RdiFrameSelectionPopupInfo popupInfo)
        {
            // The cast relies on the current window being the one built by CreatePopupWindow, so
            // changing that factory's return type would break this callback.
            ShowPopup(parentWindow, position, _ => ((RdiFrameSelectionPopupWindow)_cachedPopupWindowContainer.CurrentWindow).AssignPopupInfo(popupInfo));
        }
    }
}
