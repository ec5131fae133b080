/*
 * Extends the coverage popup contract with opening a popup for a coverage marker at a screen
 * position, owned by a parent window handle and tied to a selected document line.
 */
using System;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public interface ITestListCoveragePopup : ICoveragePopup
    {
        void OpenPopup(Client.Model.CodeCoverage.UI.CoverageMarker marker, System.Drawing.Point position, IntPtr parentWindow, Client.Model.CodeCoverage.UI.SelectedDocumentLine documentLine);
    }
}
