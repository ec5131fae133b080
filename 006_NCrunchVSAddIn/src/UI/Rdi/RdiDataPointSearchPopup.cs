/*
 * Shows an RDI data point search popup: CreatePopupWindow builds the window, and OpenPopup shows
 * it, passing the popup info and fake-show flag to the current window from the show callback.
 */
using System;
using System.Drawing;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.WpfUI.Rdi;

namespace nCrunch.VSAddIn.UI.Rdi
{
    public class RdiDataPointSearchPopup : CoveragePopup, IRdiDataPointSearchPopup
    {
        protected override CoveragePopupWindow.CoveragePopupWindow CreatePopupWindow(System.Windows.Forms.ImageList imageList)
        {
            return new RdiDataPointSearchWindow(this);
        }
        
        public void OpenPopup(Point position, IntPtr parentWindow, RdiDataPointSearchPopupInfo popupInfo)
        {
            // The cast expects the window CreatePopupWindow built.
            ShowPopup(parentWindow, position, isFakeShow =>
            {
                ((RdiDataPointSearchWindow) _cachedPopupWindowContainer.CurrentWindow).AssignPopupInfo(popupInfo, isFakeShow);
            });
        }
    }
}
