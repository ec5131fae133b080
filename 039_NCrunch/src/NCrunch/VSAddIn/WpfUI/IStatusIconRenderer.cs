/*
 * Contract for adding status icon containers and correcting the inner status bar dock panel
 * position.
 */
using System;
using System.Windows;

namespace nCrunch.VSAddIn.WpfUI
{
    public interface IStatusIconRenderer
    {
        void AddStatusIconContainer(Func<double, FrameworkElement> getStatusIconContainerUsingIconHostThread);
        void FixInnerStatusBarDockPanelPosition();
    }
}
