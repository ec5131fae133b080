/*
 * Coverage popup that builds exception windows and binds each one to a marker's tests and document
 * line before it is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;

using ImageList = System.Windows.Forms.ImageList;
using ExceptionPopupTest = nCrunch.Client.UI.CoveragePopupWindow.ExceptionPopupTest;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public class ExceptionCoveragePopup : CoveragePopup, IExceptionCoveragePopup
    {
        /// <summary>
        /// Every window this popup caches comes from here, which is why OpenPopup can cast
        /// CurrentWindow to ExceptionCoveragePopupWindow.
        /// </summary>
        protected override nCrunch.VSAddIn.UI.CoveragePopupWindow.CoveragePopupWindow CreatePopupWindow(ImageList imageList)
        {
            return new ExceptionCoveragePopupWindow(this, imageList);
        }

        public void OpenPopup(Dictionary<TestName, ExceptionPopupTest> testsByName, CoverageMarker marker, Point position, IntPtr parentWindow, SelectedDocumentLine documentLine)
        {
            // The same binding call runs for both the hidden first show and the real one.
            ShowPopup(parentWindow, position, isFakeShow =>
            {
                ((ExceptionCoveragePopupWindow)_cachedPopupWindowContainer.CurrentWindow).BindToMarker(testsByName, marker, parentWindow, position, documentLine);
            });
        }
    }
}
