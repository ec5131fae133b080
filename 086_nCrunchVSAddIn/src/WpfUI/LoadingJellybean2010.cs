/*
 * A loading indicator that hosts WPF status icons inside a Windows Forms control, using an
 * ElementHost that wraps a DockPanel. CreateJellyBean builds the host and the panel, and
 * AddStatusIconContainer adds icon elements to the panel on the panel's own dispatcher thread.
 * Background and foreground colours come from the ColorCoordinator service and are refreshed
 * whenever a UIColorsChangedEvent is published.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.TreeGridControl;

namespace nCrunch.VSAddIn.WpfUI
{
    public class LoadingJellybean2010 : LoadingJellybean, IStatusIconRenderer
    {
        public override void Initialise(TreeGrid hostControl)
        {
            base.Initialise(hostControl);
            // From here on, every UIColorsChangedEvent triggers RefreshColors.
            EventRouter.SubscribeTo<UIColorsChangedEvent>(HandleColorsChanged);
        }

        protected override System.Windows.Forms.Control CreateJellyBean()
        {
            dockPanel = new DockPanel();
            // The host is 30 units square, scaled by ScalingFactor and truncated to int; at a
            // factor of 1.5 it is 45 by 45.
            elementHost = new ElementHost
            {
                Width = (int)(30 * ScalingFactor),
                Height = (int)(30 * ScalingFactor),
                Child = dockPanel
            };
            // The presenter receives this instance and is created only after dockPanel is
            // assigned, which AddStatusIconContainer depends on.
            statusIconPresenter = new StatusIconPresenter(this);
            return elementHost;
        }

        protected override Color GetBackColor()
        {
            // Converts the coordinator's colour into a System.Drawing colour by way of its ARGB
            // integer.
            return Color.FromArgb(ServiceLocator.Get<ColorCoordinator>().CurrentBackgroundColor.ToArgb());
        }

        protected override Color GetForeColor()
        {
            return Color.FromArgb(ServiceLocator.Get<ColorCoordinator>().CurrentForegroundColor.ToArgb());
        }

        public void AddStatusIconContainer(Func<double, FrameworkElement> getStatusIconContainerUsingIconHostThread)
        {
            // Runs synchronously on the panel's dispatcher, so the factory builds its element with
            // the scaling factor on the thread that owns the panel. The caller blocks until the
            // element has been docked left.
            dockPanel.Dispatcher.InvokeSync(() =>
            {
                var frameworkElement = getStatusIconContainerUsingIconHostThread(ScalingFactor);
                DockPanel.SetDock(frameworkElement, Dock.Left);
                dockPanel.Children.Add(frameworkElement);
            });
        }

        public void FixInnerStatusBarDockPanelPosition()
        {
        }

        private void HandleColorsChanged(UIColorsChangedEvent e)
        {
            RefreshColors();
        }

        private StatusIconPresenter statusIconPresenter;
        private ElementHost elementHost;
        private DockPanel dockPanel;
    }
}
