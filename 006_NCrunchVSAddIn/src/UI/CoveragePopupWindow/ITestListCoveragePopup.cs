/*
 * Declares a closable popup opened for a coverage marker at a position under a parent window, for
 * the selected document line.
 */
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using System;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
  public interface ITestListCoveragePopup : ICoveragePopup
  {
    void OpenPopup( CoverageMarker marker, Point position, IntPtr parentWindow, SelectedDocumentLine documentLine );
  }
}
