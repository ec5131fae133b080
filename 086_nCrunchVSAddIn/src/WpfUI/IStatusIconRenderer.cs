/*
 * Adds a status icon container built by a supplied function that takes a double, and repositions
 * the inner status bar dock panel.
 */
using System;

namespace nCrunch.VSAddIn.WpfUI
{
    public interface IStatusIconRenderer
    {
        void AddStatusIconContainer(Func<double, System.Windows.FrameworkElement> getStatusIconContainerUsingIconHostThread);
        void FixInnerStatusBarDockPanelPosition();
    }
}
