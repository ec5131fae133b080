/*
 * Declares adding a status icon container built from a double-taking factory, and fixing the dock
 * panel position.
 */
using System;
using System.Windows;

namespace nCrunch.VSAddIn.UI
{
  public interface IStatusIconRenderer
  {
    void AddStatusIconContainer( Func<double, FrameworkElement> getStatusIconContainerUsingIconHostThread );
    void FixInnerStatusBarDockPanelPosition();
  }
}
