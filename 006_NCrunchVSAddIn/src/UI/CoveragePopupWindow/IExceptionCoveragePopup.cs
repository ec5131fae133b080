/*
 * Declares a closable coverage popup opened for a marker at a position under a parent window
 * handle, given tests keyed by name and the selected document line.
 */
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI.CoveragePopupWindow;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.CoveragePopupWindow
{
  public interface IExceptionCoveragePopup : ICoveragePopup
  {
    void OpenPopup( Dictionary<TestName, ExceptionPopupTest> testsByName, CoverageMarker marker, Point position, IntPtr parentWindow, SelectedDocumentLine documentLine );
  }
}
