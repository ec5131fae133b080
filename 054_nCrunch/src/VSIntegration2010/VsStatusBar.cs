/*
 * Finds the Visual Studio status bar panels by walking the main window's visual tree and reading a
 * private field through reflection, then caches them. The first read of the outer panel also hooks
 * its mouse events. Mouse moves, leaves and clicks on that panel are sent to each registered
 * StatusBarItem through the item's own dispatcher. Items are registered by AddStatusBarItem, which
 * creates them on the inner panel's thread and places them on the right of the bar.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Common;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSIntegration2010
{
    public class VsStatusBar : IVsStatusBar
    {
        /// <summary>
        /// Both panels start null and are filled on first read by their properties, then reused.
        /// </summary>
        private DockPanel innerStatusBarDockPanel;
        private DockPanel outerStatusBarDockPanel;
        /// <summary>
        /// Items registered by AddStatusBarItem; the mouse handlers walk this list on every event.
        /// </summary>
        private readonly IList<StatusBarItem> statusBarItems = new List<StatusBarItem>();

        public DockPanel InnerStatusBarDockPanel
        {
            get
            {
                if (innerStatusBarDockPanel == null)
                {
                    Object statusBarObject = null;

                    // Scans the outer panel's children from last to first and stops at the first
                    // one whose runtime type name matches the shell status bar.
                    for (Int32 childIndex = VisualTreeHelper.GetChildrenCount(OuterStatusBarDockPanel) - 1; childIndex >= 0; childIndex--)
                    {
                        DependencyObject child = VisualTreeHelper.GetChild(OuterStatusBarDockPanel, childIndex);

                        if (child.GetType().FullName == "Microsoft.VisualStudio.PlatformUI.Shell.Controls.StatusBar")
                        {
                            statusBarObject = child;
                            break;
                        }
                    }

                    Type statusBarType = AppDomainHelper.GetAssemblyByFileName(AppDomain.CurrentDomain, "Microsoft.VisualStudio.PlatformUI.dll").GetType("Microsoft.VisualStudio.PlatformUI.Shell.Controls.StatusBar");

                    // The shell's status bar keeps its inner WPF StatusBar in a private instance
                    // field, so the field is read by reflection.
                    System.Reflection.FieldInfo innerStatusBarDockPanelProperty = statusBarType.GetField("_barDock", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    StatusBar statusBar = (StatusBar)innerStatusBarDockPanelProperty.GetValue(statusBarObject);

                    statusBar.Dispatcher.InvokeSync(() =>
                                                        {
                                                            // The inner panel is the first visual child of that
                                                            // StatusBar, and it is read through the status bar's
                                                            // own dispatcher.
                                                            innerStatusBarDockPanel = (DockPanel)VisualTreeHelper.GetChild(statusBar, 0);
                                                        });
                }
                return innerStatusBarDockPanel;
            }
        }

        public DockPanel OuterStatusBarDockPanel
        {
            get
            {
                if (outerStatusBarDockPanel == null)
                {
                    var mainWindow = Application.Current.MainWindow;

                    DependencyObject mainWindowFirstChild = VisualTreeHelper.GetChild(mainWindow, 0);
                    // Two main window layouts are handled: a Grid first child, where the panel is
                    // the second child of the Grid's first child, or another container whose Grid
                    // child holds a DockPanel named StatusBarContainer.
                    if (mainWindowFirstChild is Grid)
                    {
                        DependencyObject grid2 = VisualTreeHelper.GetChild(mainWindowFirstChild, 0);
                        outerStatusBarDockPanel = (DockPanel)VisualTreeHelper.GetChild(grid2, 1);
                    }
                    else
                    {
                        DependencyObject statusBarContainer = mainWindowFirstChild;
                        Grid statusBarContainerChild = (Grid) VisualTreeHelper.GetChild(statusBarContainer, 0);
                        outerStatusBarDockPanel = GetStatusBar(statusBarContainerChild);
                    }
                    

                    // These handlers are attached only while the cache is empty, so each one is
                    // added a single time.
                    outerStatusBarDockPanel.MouseMove += OnOuterStatusBarMouseMove;
                    // When the mouse leaves the bar, every item's entered flag is cleared, so a
                    // later click reaches no item until a new move sets the flag again.
                    outerStatusBarDockPanel.MouseLeave += (_, __) =>
                                                              {
                                                                  foreach (StatusBarItem statusBarItem in statusBarItems)
                                                                      statusBarItem.Element.Dispatcher.InvokeASync(() => statusBarItem.MouseHasEntered = false);
                                                              };
                    outerStatusBarDockPanel.MouseDown += OnOuterStatusBarMouseDown;
                }
                return outerStatusBarDockPanel;
            }
        }

        /// <summary>
        /// Returns the first direct DockPanel child named StatusBarContainer and throws if there is
        /// none.
        /// </summary>
        private DockPanel GetStatusBar(Grid statusBarContainerChild)
        {
            // Loop through the children of this item
            int visualChildrenCount = VisualTreeHelper.GetChildrenCount(statusBarContainerChild);
            for (int index = 0; index < visualChildrenCount; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(statusBarContainerChild, index);

                if (child is DockPanel)
                {
                    if (((DockPanel) child).Name == "StatusBarContainer")
                    {
                        return (DockPanel) child;
                    }
                }
            }

            throw new Exception("Cannot find status bar");
        }

        /// <summary>
        /// A click is passed only to items whose flag the last mouse move set, which means the
        /// click landed inside them.
        /// </summary>
        private void OnOuterStatusBarMouseDown(object sender, MouseButtonEventArgs e)
        {
            foreach (StatusBarItem statusBarItem in statusBarItems)
                statusBarItem.Element.Dispatcher.InvokeASync(() =>
                                                                 {
                                                                     if (statusBarItem.MouseHasEntered)
                                                                         statusBarItem.OnMouseDown(e);
                                                                 });
        }

        private void OnOuterStatusBarMouseMove(object sender, MouseEventArgs e)
        {
            // The position is taken relative to the outer panel and captured as a value before the
            // per-item dispatch, so each item tests the same point.
            Point position = e.GetPosition(OuterStatusBarDockPanel);
            foreach (StatusBarItem statusBarItem in statusBarItems)
                statusBarItem.Element.Dispatcher.InvokeASync(() =>
                                                                 {
                                                                     statusBarItem.MouseHasEntered = statusBarItem.ContainsMouse(position);
                                                                 });
        }
        
        /// <summary>
        /// The factory receives the inner panel and is called on that panel's dispatcher, so the
        /// item can be built on the status bar's thread.
        /// </summary>
        public void AddStatusBarItem(Func<DockPanel, StatusBarItem> getItemUsingStatusBarThread)
        {
            StatusBarItem element = null;
            InnerStatusBarDockPanel.Dispatcher.InvokeSync(() =>
                                                   {
                                                       // Workaround for issue in SDK 7.1 where last child fill results in new statusbar items
                                                       // not being shown by default
                                                       InnerStatusBarDockPanel.LastChildFill = false;
                                                       // The finally block sets LastChildFill back to true
                                                       // even if the factory throws.
                                                       try
                                                       {
                                                           element = getItemUsingStatusBarThread(InnerStatusBarDockPanel);
                                                           DockPanel.SetDock(element.Element, Dock.Right);
                                                           // Children docked earlier take their edge first, so
                                                           // inserting at index 0 docked right puts the newest
                                                           // item at the far right: adding A then B gives
                                                           // children B, A, with B rightmost.
                                                           InnerStatusBarDockPanel.Children.Insert(0, element.Element);
                                                       }
                                                       finally
                                                       {
                                                           InnerStatusBarDockPanel.LastChildFill = true;
                                                       }
                                                   });
            // The element is read after InvokeSync returns, which relies on the factory having
            // already run and set it.
            statusBarItems.Add(element);
        }
    }

    public interface IVsStatusBar
    {
        void AddStatusBarItem(Func<DockPanel, StatusBarItem> getItemUsingStatusBarThread);
    }
}
