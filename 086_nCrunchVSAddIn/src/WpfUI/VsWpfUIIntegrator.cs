/*
 * Finds the Visual Studio main window's status bar in the WPF visual tree, adds a right-docked
 * panel inside it for the status icon, and watches for theme colour changes.
 * EnsureWpfIntegrationIsHookedUp runs lazily through OuterStatusBarDockPanel. If the window is not
 * ready, it schedules a retry after 500 ms as a queued UI action. Once the outer panel is found,
 * it publishes an EngineDisabled state so subscribed presenters create their icon. The inner panel
 * is created on first access at index 1 of the outer panel, and AddStatusIconContainer puts the
 * icon at its front. FixInnerStatusBarDockPanelPosition restores that index on redraws for up to
 * two minutes. Theme checks run 100 ms after ApplyThemeChanges and publish a colour scheme event
 * only when the derived colour pair changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.WpfUI
{
    public partial class VsWpfUIIntegrator : IVsWpfUIIntegrator, IStatusIconRenderer
    {
        private DockPanel innerStatusBarDockPanel;
        private DockPanel outerStatusBarDockPanel;

        /// <summary>
        /// MinValue means no fix attempt yet; the first call to FixInnerStatusBarDockPanelPosition
        /// sets it.
        /// </summary>
        private DateTime firstAttempt = DateTime.MinValue;
        /// <summary>
        /// How long after the first fix attempt the panel position is still corrected.
        /// </summary>
        private readonly TimeSpan integrationTimeout = TimeSpan.FromMinutes(2);

        public DockPanel InnerStatusBarDockPanel
        {
            get
            {
                // Created once; reading OuterStatusBarDockPanel here also triggers hookup.
                if (innerStatusBarDockPanel == null)
                {
                    innerStatusBarDockPanel = new DockPanel { LastChildFill = false };
                    DockPanel.SetDock(innerStatusBarDockPanel, Dock.Right);
                    // Index 1 is the slot that FixInnerStatusBarDockPanelPosition later checks and
                    // restores.
                    OuterStatusBarDockPanel.Children.Insert(1, innerStatusBarDockPanel);
                }
                return innerStatusBarDockPanel;
            }
        }

        public bool IsNCrunchATopLevelMenuItem()
        {
            return ncrunchMenuItem != null;
        }

        public void FixInnerStatusBarDockPanelPosition()
        {
            // After giving up, calls return at once and the panel stays wherever it is.
            if (gaveUpOnFixingDockPanelPosition)
                return;

            if (firstAttempt == DateTime.MinValue)
                firstAttempt = DateTime.Now;

            // Example: a first call at time T sets firstAttempt; a call after T plus two minutes
            // sets the flag but still corrects the position this one last time.
            if (firstAttempt + integrationTimeout < DateTime.Now)
                gaveUpOnFixingDockPanelPosition = true;

            if (IsInnerStatusBarDockPanelPositionCorrect())
                return;

            // Remove then reinsert at index 1; Remove does nothing if the panel is absent, so an
            // absent panel is simply inserted.
            OuterStatusBarDockPanel.Children.Remove(innerStatusBarDockPanel);
            OuterStatusBarDockPanel.Children.Insert(1, innerStatusBarDockPanel);
        }

        private bool IsInnerStatusBarDockPanelPositionCorrect()
        {
#pragma warning disable EO0007 // Avoid using IndexOf to determine if an item exists in a collection
            // IndexOf gives -1 for an absent panel, which also counts as wrong.
            return OuterStatusBarDockPanel.Children.IndexOf(innerStatusBarDockPanel) == 1;
#pragma warning restore EO0007 // Avoid using IndexOf to determine if an item exists in a collection
        }

        private bool gaveUpOnFixingDockPanelPosition;

        public Coordinate GetPositionOfStatusIcon()
        {
            try
            {
                // Screen coordinates of the inner panel's top-right corner: x is its ActualWidth,
                // y is 0.
                var location = InnerStatusBarDockPanel.PointToScreen(new Point(InnerStatusBarDockPanel.ActualWidth, 0));
                return new Coordinate(location.X, location.Y);
            }
            catch
            {
                // Any failure, such as PointToScreen on a panel not connected to a presentation
                // source, yields (0, 0).
                return new Coordinate(0, 0);
            }
        }

        public DockPanel OuterStatusBarDockPanel
        {
            get
            {
                // Leaves the field null while the main window is not ready, so callers can get
                // null.
                EnsureWpfIntegrationIsHookedUp();
                return outerStatusBarDockPanel;
            }
        }

        public void EnsureWpfIntegrationIsHookedUp()
        {
            // Once the outer panel is found, none of the steps below repeat, including the state
            // event.
            if (outerStatusBarDockPanel != null)
                return;

            var mainWindow = Application.Current.MainWindow;

            // With no window or an empty visual tree, a retry is scheduled and this call leaves
            // the panel null.
            if (mainWindow == null || VisualTreeHelper.GetChildrenCount(mainWindow) == 0)
            {
                var factory = new TimerFactory();
                factory.CreateTimer(TimeSpan.FromMilliseconds(500),
                                    OnElementCannotBeFound,
                                    true, true, false);
                return;
            }

            var workingWindowRoot = VisualTreeHelper.GetChild(mainWindow, 0);

            // First layout: a root Grid whose first child has at least two children; that child is
            // taken as the status bar, and its second child must be a DockPanel or the cast
            // throws.
            if (workingWindowRoot is Grid &&
                VisualTreeHelper.GetChildrenCount(workingWindowRoot) > 0 &&
                VisualTreeHelper.GetChildrenCount(VisualTreeHelper.GetChild(workingWindowRoot, 0)) > 1)
            {
                var statusBar = VisualTreeHelper.GetChild(workingWindowRoot, 0);
                outerStatusBarDockPanel = (DockPanel)VisualTreeHelper.GetChild(statusBar, 1);
            }
            else
            {
                // Second layout: take the first Grid found depth-first from the root, attach
                // handlers, look for the menu item, and take the named DockPanel among the grid's
                // direct children.
                var grid = FindChild<Grid>(workingWindowRoot);
                OnGridFound(grid);
                FindNcrunchMenuItem(grid);
                outerStatusBarDockPanel = FindDockPanelForStatusBar(grid);
            }

            // StatusIconPresenter and other subscribers to engine state updates react to this; the
            // presenter builds its icon on its first update.
            EventRouter.Publish(new EngineStateUpdatedEvent(EngineStateSummary.EngineDisabled));
        }

        private void FindNcrunchMenuItem(Grid grid)
        {
            try
            {
                // A null result means no matching menu item, and nothing is published.
                ncrunchMenuItem = FindChildByName<MenuItem>(grid,"_nCrunch");
                if (ncrunchMenuItem == null) return;
                // Publishes the hotkey setting's change event so its subscribers react now that
                // ncrunchMenuItem is set.
                EventRouter.Publish(new SettingValueChangedEvent(ServiceLocator.Get<ClientSettings>().DisableGlobalHotKey.Id));
            }
            catch
            {
            }
        }


        private DockPanel FindDockPanelForStatusBar(Grid grid)
        {
            var count = VisualTreeHelper.GetChildrenCount(grid);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(grid, i);
                if (child is DockPanel)
                    if (((DockPanel)child).Name == "StatusBarDockPanel")
                        return (DockPanel)child;
            }
            // Only direct children are scanned; if this throws, outerStatusBarDockPanel stays
            // null.
            throw new Exception("Please ensure you are using 'Setup A - Blend with Visual Studio'");
        }

        static T FindChild<T>(DependencyObject depObj) where T : DependencyObject
        {
            // Pre-order depth-first search: the node itself is checked before its children, the
            // first match in child order wins, and null means no match.
            if (depObj is T item) return item;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                var result = FindChild<T>(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        private static T FindChildByName<T>(DependencyObject depObj, string findName) where T : DependencyObject
        {
            if (depObj is T item)
                return item;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                var result = FindChildByName<T>(child, findName);
                var headerChild = result as MenuItem;
                // A child's result counts only if it is a MenuItem whose Header equals findName by
                // object.Equals, so only an exactly matching string header qualifies.
                if (headerChild != null && headerChild.Header != null && headerChild.Header.Equals(findName))
                    return result;
            }

            return null;
        }

        private void OnGridFound(Grid grid)
        {
            ErrorHandler.DoWithErrorHandling(() => AttachEventHandlers(grid), null);
        }

        private static void LogElementTree(DependencyObject root, int indentationLevel)
        {
            // Logs each child index with one more tab per tree level, recursing depth-first.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                Logger.LogLine(string.Format("Element: {0} Type:{1}", i, root.GetType()).PrefixWithTabsNumberOfTimes(indentationLevel));
                LogElementTree(VisualTreeHelper.GetChild(root, i), indentationLevel + 1);
            }
        }

        private MenuItem ncrunchMenuItem;

        public void ApplyThemeChanges()
        {
            var integrationRetryTimer = new TimerFactory();
            var radioDoubleCheckTimeout = TimeSpan.FromMilliseconds(100);
            // Defers the check by 100 ms; the tick then queues CheckThemeColors as a UI action.
            integrationRetryTimer.CreateTimer(radioDoubleCheckTimeout, ScheduledApplyThemeChanges, false, createSchedulerOnCurrentThread: true);
        }

        private void CheckThemeColors()
        {
            ApplyThemeColors(gridInUse);
        }

        private Grid gridInUse;

        private SolidColorBrush lastRecordedBackground;

        private Color currentDefaultLightThemeColor;

        private Color currentDefaultDarkThemeColor;

        private void ApplyThemeColors(Grid grid)
        {
            // Both the grid background and the menu foreground must be SolidColorBrush instances,
            // or the casts throw.
            var globalBackground = (SolidColorBrush)grid.Background;
            // Skips all work while the grid background colour is unchanged since the last check.
            if (lastRecordedBackground != null)
                if (lastRecordedBackground.Color == globalBackground.Color)
                    return;

            var ncrunchMenu = FindChild<MenuItem>(grid);
            var ncrunchText = (SolidColorBrush)ncrunchMenu.Foreground;

            // Recorded before the highlight check, so a check skipped for highlighting is not
            // retried until the background colour changes.
            lastRecordedBackground = globalBackground;

            if (ncrunchMenu.IsHighlighted)
                return;

            // By default the menu text colour becomes the published light colour and the grid
            // background the dark colour.
            var lightColorBrush = ncrunchText;
            var darkColorBrush = globalBackground;

            // Two exact RGB combinations are swapped for fixed pairs; for example, text (27, 41,
            // 62) on background (41, 57, 85) publishes light (48, 48, 48) and dark (230, 231,
            // 232).
            if (ThemeIsDefaultDarkByNCrunchColor(lightColorBrush, darkColorBrush))
            {
                lightColorBrush = new SolidColorBrush(Color.FromArgb(255, 48, 48, 48));
                darkColorBrush = new SolidColorBrush(Color.FromArgb(255, 230, 231, 232));
            }
            else if (ThemeIsDefaultLightByNcrunchColor(lightColorBrush, darkColorBrush))
            {
                lightColorBrush = new SolidColorBrush(Color.FromArgb(255, 30, 30, 30));
                darkColorBrush = new SolidColorBrush(Color.FromArgb(255, 247, 249, 254));
            }

            // Publishes only when the pair differs from the last one published; alpha is always
            // sent as 255.
            if (lightColorBrush.Color.Equals(currentDefaultLightThemeColor) && darkColorBrush.Color.Equals(currentDefaultDarkThemeColor))
                return;

            Logger.LogLine("NCrunch applying new theme colors");
            EventRouter.Publish(new VsColorSchemeChangedEvent(new LightweightColor(255, lightColorBrush.Color.R, lightColorBrush.Color.G, lightColorBrush.Color.B),
                                                              new LightweightColor(255, darkColorBrush.Color.R, darkColorBrush.Color.G, darkColorBrush.Color.B)));
            currentDefaultLightThemeColor = lightColorBrush.Color;
            currentDefaultDarkThemeColor = darkColorBrush.Color;
        }

        private bool ThemeIsDefaultDarkByNCrunchColor(SolidColorBrush ncrunchText, SolidColorBrush globalBackground)
        {
            return ncrunchText.Color.R == 27 && ncrunchText.Color.G == 41 && ncrunchText.Color.B == 62 &&
                globalBackground.Color.R == 41 && globalBackground.Color.G == 57 && globalBackground.Color.B == 85;
        }

        private bool ThemeIsDefaultLightByNcrunchColor(SolidColorBrush ncrunchText, SolidColorBrush globalBackground)
        {
            return ncrunchText.Color.R == 30 && ncrunchText.Color.G == 30 && ncrunchText.Color.B == 30 &&
                globalBackground.Color.R == 93 && globalBackground.Color.G == 107 && globalBackground.Color.B == 153;
        }

        public void AddStatusIconContainer(Func<double, FrameworkElement> getStatusIconContainerUsingIconHostThread)
        {
            // The callback receives the outer panel's current ActualHeight, which
            // StatusIconPresenter uses as its icon size.
            var imageContainer = getStatusIconContainerUsingIconHostThread(OuterStatusBarDockPanel.ActualHeight);
            DockPanel.SetDock(imageContainer, Dock.Right);
            // Index 0 places the icon first in the inner panel.
            InnerStatusBarDockPanel.Children.Insert(0, imageContainer);
        }

        private void OnElementCannotBeFound()
        {
            // The retry is queued on the UI thread, where WPF requires the visual tree to be read.
            QueuedActionHandler.QueueUIAction(EnsureWpfIntegrationIsHookedUp);
        }

        private void ScheduledApplyThemeChanges()
        {
            QueuedActionHandler.QueueUIAction(CheckThemeColors);
        }
    }
}
