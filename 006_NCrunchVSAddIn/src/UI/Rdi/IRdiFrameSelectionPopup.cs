/*
 * Declares a closable popup opened at a position under a parent window with frame selection info.
 */
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.WpfUI.Rdi;
using System;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.Rdi
{
  public interface IRdiFrameSelectionPopup : ICoveragePopup
  {
    void OpenPopup( Point position, IntPtr parentWindow, RdiFrameSelectionPopupInfo popupInfo );
  }
}
