/*
 * Extends the coverage popup contract with opening it for one marker, screen point, parent window
 * and document line.
 */
using System;
using System.Drawing;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
    public interface IRiderCoveragePopup : ICoveragePopup
    {
        void OpenPopup(CoverageMarker marker, Point position, IntPtr parentWindow, SelectedDocumentLine documentLine);
    }
}
