/*
 * Locates the Visual Studio main window's status bar by walking the WPF visual tree and reading a
 * non-public field through reflection, then lets callers insert items into it. The outer and inner
 * panels are found lazily and cached on first use. Mouse events on the outer panel are fanned out
 * to every added item on that item's own dispatcher, so items track hover and clicks without
 * handling WPF events themselves.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Common;

namespace nCrunch.WpfUI
{
	public class VsStatusBar : IVsStatusBar
	{
		private DockPanel _innerStatusBarDockPanel;
		private DockPanel _outerStatusBarDockPanel;
		private readonly IList<StatusBarItem> _statusBarItems = new List<StatusBarItem>();

		public DockPanel InnerStatusBarDockPanel
		{
			get
			{
				// Searches the outer panel's children from last to first for the window-management
				// container, reads its non-public _statusBar field, and takes that StatusBar's
				// first visual child as the inner dock panel.
				if (_innerStatusBarDockPanel == null)
				{
					DependencyObject innerStatusBarContainer = null;
					for (int i = VisualTreeHelper.GetChildrenCount(OuterStatusBarDockPanel) - 1; i >= 0; i--)
					{
						var childElement = VisualTreeHelper.GetChild(OuterStatusBarDockPanel, i);
						if (childElement.GetType().FullName == "Microsoft.VisualStudio.Platform.WindowManagement.WindowStatusBarContainer")
						{
							innerStatusBarContainer = childElement;
							break;
						}
					}

					var microsoftPlatformAssembly = AppDomainHelper.GetAssemblyByFileName(AppDomain.CurrentDomain, "Microsoft.VisualStudio.Platform.WindowManagement.dll");
					var windowStatusBarType = microsoftPlatformAssembly.GetType("Microsoft.VisualStudio.Platform.WindowManagement.WindowStatusBarContainer");
					var containedStatusBar = windowStatusBarType.GetField("_statusBar", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
					var statusBar = (System.Windows.Controls.Primitives.StatusBar)containedStatusBar.GetValue(innerStatusBarContainer);

					// The child is read on the status bar's dispatcher because its visual tree
					// belongs to that element's thread.
					statusBar.Dispatcher.InvokeSync(() =>
						{
							_innerStatusBarDockPanel = (DockPanel)VisualTreeHelper.GetChild(statusBar, 0);
						});
				}

				return _innerStatusBarDockPanel;
			}
		}

		public DockPanel OuterStatusBarDockPanel
		{
			get
			{
				if (_outerStatusBarDockPanel == null)
				{
					var mainWindow = Application.Current.MainWindow;

					var mainChild = VisualTreeHelper.GetChild(mainWindow, 0);
					// Two layouts are handled: a Grid root, where the panel is the second child of
					// the Grid's first child, or any other root, whose first child Grid holds a
					// DockPanel named nCrunchWrapper.
					if (mainChild is Grid)
					{
						var mainChildChild = VisualTreeHelper.GetChild(mainChild, 0);

						_outerStatusBarDockPanel = (DockPanel)VisualTreeHelper.GetChild(mainChildChild, 1);
					}
					else
					{
						var mainChildAltChild = mainChild;

						var child = (Grid)VisualTreeHelper.GetChild(mainChildAltChild, 0);

						_outerStatusBarDockPanel = FindStatusBar(child);
					}

					// Handlers are attached only when the panel is first resolved; later calls
					// return the cached panel without attaching them again.
					_outerStatusBarDockPanel.MouseMove += mouseMoved;
					_outerStatusBarDockPanel.MouseLeave += mouseLeft;
					_outerStatusBarDockPanel.MouseDown += mouseDown;
				}

				return _outerStatusBarDockPanel;
			}
		}

		/// <summary>
		/// Checks only the grid's direct children; a missing wrapper throws instead of returning
		/// null.
		/// </summary>
		private DockPanel FindStatusBar(Grid grid)
		{
			var childCount = VisualTreeHelper.GetChildrenCount(grid);
			for (int i = 0; i < childCount; i++)
			{
				var child = VisualTreeHelper.GetChild(grid, i);
				if (child is DockPanel)
				{
					if (((DockPanel) child).Name == "nCrunchWrapper")
						return (DockPanel) child;
				}
			}

			throw new Exception("Could not find status bar!");
		}

		private void mouseDown(object sender, MouseButtonEventArgs e)
		{
			// Each item is updated through its own Element's dispatcher, not the status bar's.
			foreach (var item in _statusBarItems)
				item.Element.Dispatcher.InvokeASync(() => item.OnMouseDown(e));
		}

		private void mouseLeft(object sender, MouseEventArgs e)
		{
			foreach (var item in _statusBarItems)
				item.Element.Dispatcher.InvokeASync(() => item.MouseHasEntered = false);
		}

		private void mouseMoved(object sender, MouseEventArgs e)
		{
			// The position is taken relative to the outer panel and handed to each item's
			// ContainsMouse.
			var mousePos = e.GetPosition(OuterStatusBarDockPanel);
			foreach (var item in _statusBarItems)
				item.Element.Dispatcher.InvokeASync(() => item.MouseHasEntered = item.ContainsMouse(mousePos));
		}

		/// <summary>
		/// The factory runs on the inner panel's dispatcher with that panel as its argument. The
		/// returned item is then registered so it receives the mouse fan-out.
		/// </summary>
		public void AddStatusBarItem(Func<DockPanel, StatusBarItem> getItemUsingStatusBarThread)
		{
			StatusBarItem item = null;
			InnerStatusBarDockPanel.Dispatcher.InvokeSync(() =>
			{
				item = getItemUsingStatusBarThread(InnerStatusBarDockPanel);
			});
			_statusBarItems.Add(item);
		}
	}
}
