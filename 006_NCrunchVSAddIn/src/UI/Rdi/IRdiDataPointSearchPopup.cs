/*
 * Declares a closable popup opened at a position under a parent window with data point search
 * info.
 */
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using nCrunch.VSAddIn.WpfUI.Rdi;
using System;
using System.Drawing;

namespace nCrunch.VSAddIn.UI.Rdi
{
  public interface IRdiDataPointSearchPopup : ICoveragePopup
  {
    void OpenPopup( Point position, IntPtr parentWindow, RdiDataPointSearchPopupInfo popupInfo );
  }
}
