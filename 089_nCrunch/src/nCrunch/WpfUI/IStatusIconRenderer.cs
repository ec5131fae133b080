/*
 * Status icon contract: add containers built by a callback from a double, and reposition the inner
 * dock panel.
 */
using System;
using System.Windows;

namespace nCrunch.WpfUI
{
    public interface IStatusIconRenderer
    {
        void AddStatusIconContainer(Func<double, FrameworkElement> getStatusIconContainerUsingIconHostThread);
        void FixInnerStatusBarDockPanelPosition();
    }
}
