/*
 * Extends the coverage popup contract with an exception popup opened for one coverage marker.
 * OpenPopup takes the tests keyed by name, the marker, a position, the parent window handle and
 * the selected document line.
 */
using System.Collections.Generic;
using System.Drawing;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI.CoveragePopupWindow;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public interface IExceptionCoveragePopup : ICoveragePopup
    {
        void OpenPopup(
            Dictionary<TestName, ExceptionPopupTest> testsByName,
            CoverageMarker marker,
            Point position,
            System.IntPtr parentWindow,
            SelectedDocumentLine documentLine);
    }
}
