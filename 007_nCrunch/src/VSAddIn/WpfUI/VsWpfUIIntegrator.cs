/*
 * Finds the IDE's status bar inside the main window's WPF visual tree and adds a right-docked
 * inner panel there to hold the status icon. It also watches the root grid's background and
 * publishes colour-scheme change events. EnsureWpfIntegrationIsHookedUp is the entry point:
 * OuterStatusBarDockPanel calls it on every read, and while the main window has no visual children
 * it retries every 500 ms. InnerStatusBarDockPanel is created on first use at index 1 of the outer
 * panel. FixInnerStatusBarDockPanelPosition moves it back to that index on each call for about two
 * minutes. Theme checks run once at hookup, then 100 ms after each change to the root grid's
 * Background.
 */
using System;
using System.ComponentModel;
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
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn.WpfUI
{
	public class VsWpfUIIntegrator : IVsWpfUIIntegrator, IStatusIconRenderer
	{
		/// <summary>
		/// Time of the first alignment attempt; DateTime.MinValue means no attempt has been made
		/// yet.
		/// </summary>
		private DateTime _startTryingToAlign = DateTime.MinValue;
		private readonly TimeSpan _maximumTimeToAlignIcon = TimeSpan.FromMinutes(2.0);
		private DockPanel _innerStatusBarDockPanel;
		private DockPanel _outerStatusBarDockPanel;
		private Color _knownForegroundColor;
		private Color _knownBackgroundColor;
		/// <summary>
		/// Set once the alignment window has run out, after which
		/// FixInnerStatusBarDockPanelPosition returns at once.
		/// </summary>
		private bool _iconShouldBeAligned;
		/// <summary>
		/// Non-null only when the menu search in the menu-bar layout found a match.
		/// </summary>
		private MenuItem _nCrunchTopLevelMenu;
		/// <summary>
		/// Grid whose Background is watched; queuedThemeChange re-reads the colours from it.
		/// </summary>
		private Grid _rootGrid;
		/// <summary>
		/// Background brush from the last check, used to skip checks where the colour has not
		/// changed.
		/// </summary>
		private SolidColorBrush _previousBackgroundColor;

		public DockPanel InnerStatusBarDockPanel
		{
			get
			{
				if (_innerStatusBarDockPanel == null)
				{
					// Reading OuterStatusBarDockPanel below triggers the hookup if it has not
					// happened yet. The panel goes in at index 1, the same index IconIsAligned
					// tests.
					_innerStatusBarDockPanel = new DockPanel
					{
						LastChildFill = false
					};

					DockPanel.SetDock(_innerStatusBarDockPanel, Dock.Right);
					OuterStatusBarDockPanel.Children.Insert(1, _innerStatusBarDockPanel);
				}

				return _innerStatusBarDockPanel;
			}
		}
		
		public bool IsNCrunchATopLevelMenuItem()
		{ 
			return _nCrunchTopLevelMenu != null;
		}

		public void FixInnerStatusBarDockPanelPosition()
		{
			if(_iconShouldBeAligned)
				return;

			if(_startTryingToAlign == DateTime.MinValue)
				_startTryingToAlign = DateTime.Now;

			// Example: with a first attempt at 10:00:00, a call after 10:02:00 sets the flag. That
			// call still realigns, but every later call returns at the top.
			if(_startTryingToAlign + _maximumTimeToAlignIcon < DateTime.Now)
				_iconShouldBeAligned = true; // Don't repeat attempt to align it, this could be a problem with third-party integration

			if(IconIsAligned)
				return;

			// Removing and re-inserting moves the panel back to index 1 when other children have
			// been inserted ahead of it.
			OuterStatusBarDockPanel.Children.Remove(_innerStatusBarDockPanel);
			OuterStatusBarDockPanel.Children.Insert(1, _innerStatusBarDockPanel);
		}

		private bool IconIsAligned
		{
			get { return OuterStatusBarDockPanel.Children.IndexOf(_innerStatusBarDockPanel) == 1; }
		}

		public Coordinate GetPositionOfStatusIcon()
		{
			try
			{
				// Screen position of the panel's top-right corner. PointToScreen throws when the
				// element is not connected to a presentation source, which the catch absorbs.
				var point = InnerStatusBarDockPanel.PointToScreen(new Point(InnerStatusBarDockPanel.ActualWidth, 0));
				return new Coordinate(point.X, point.Y);
			}
			catch
			{
				return new Coordinate(0,0); // Definitely not exactly right but maybe not completely wrong either...
			}
		}

		public DockPanel OuterStatusBarDockPanel
		{
			get
			{
				EnsureWpfIntegrationIsHookedUp();
				return _outerStatusBarDockPanel;
			}
		}

		public void EnsureWpfIntegrationIsHookedUp()
		{
			if(_outerStatusBarDockPanel != null)
				return;

			Window window = Application.Current.MainWindow;
			// During startup the main window may be missing or have no tree yet. A timer then
			// queues this method again as a UI action after 500 ms, and _outerStatusBarDockPanel
			// stays null meanwhile.
			if(window == null || VisualTreeHelper.GetChildrenCount(window) == 0)
			{
				new TimerFactory().CreateTimer(TimeSpan.FromMilliseconds(500), () => QueuedActionHandler.QueueUIAction(EnsureWpfIntegrationIsHookedUp), true);
				return;
			}

			DependencyObject vs = VisualTreeHelper.GetChild(window, 0);

			if (vs is Grid && VisualTreeHelper.GetChildrenCount(vs) > 0 && VisualTreeHelper.GetChildrenCount(VisualTreeHelper.GetChild(vs, 0)) > 1) // This is Visual Studio 15 - there's no menu bar on its own
			{
				var rootStatusGrid = VisualTreeHelper.GetChild(vs, 0);
				// In this layout the second child of the first child is cast straight to
				// DockPanel, and the colour watching and menu check are skipped.
				_outerStatusBarDockPanel = (DockPanel)VisualTreeHelper.GetChild(rootStatusGrid, 1);
			}
			else 
			{
				// Otherwise the root is the first Grid found depth-first from the window's first
				// child, and getStatusBarPanel throws if that grid has no DockPanel named
				// StatusBarPanel.
				var rootGrid = findWpfItem<Grid>(vs);

				hookUpColorSchemeChangeEvent(rootGrid);
				checkIfNCrunchMenuIsATopLevelMenuItem(rootGrid);

				_outerStatusBarDockPanel = getStatusBarPanel(rootGrid);
			}

			EventRouter.Publish(new EngineStateUpdatedEvent(EngineStateSummary.EngineDisabled));
		}

		/// <summary>
		/// Any exception from the search is swallowed, which leaves _nCrunchTopLevelMenu null.
		/// </summary>
		private void checkIfNCrunchMenuIsATopLevelMenuItem(Grid rootGrid)
		{
			try
			{
				_nCrunchTopLevelMenu = findMenuItem<MenuItem>(rootGrid, "NCr_unch");

				// When the menu is found, announces a change to the DisableGlobalHotKey setting by
				// its Id.
				if (_nCrunchTopLevelMenu != null)
					EventRouter.Publish(new SettingValueChangedEvent(ServiceLocator.Get<ClientSettings>().DisableGlobalHotKey.Id));
			}
			catch
			{

			}
		}

		/// <summary>
		/// Looks only at the grid's direct children, not deeper levels.
		/// </summary>
		private DockPanel getStatusBarPanel(Grid rootGrid)
		{
			var numberOfChildren = VisualTreeHelper.GetChildrenCount(rootGrid);
			for(var i = 0; i < numberOfChildren; i++)
			{
				var child = VisualTreeHelper.GetChild(rootGrid, i);
				if(child is DockPanel &&	((DockPanel) child).Name == "StatusBarPanel")
					return (DockPanel) child;
			}

			throw new Exception("Could not find status bar panel");
		}

		/// <summary>
		/// Depth-first, pre-order search: returns the parent itself if it is a T, otherwise the
		/// first match in child order, or null.
		/// </summary>
		private static T findWpfItem<T>(DependencyObject parent) where T : DependencyObject
		{
			var t = parent as T;
			if (t != null)
				return t;

			for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				var child = findWpfItem<T>(VisualTreeHelper.GetChild(parent, i));
				if (child != null) 
					return child;
			}

			return null;
		}

		/// <summary>
		/// Recurses like findWpfItem, but among children it only accepts a result that is a
		/// MenuItem whose Header equals headerTest.
		/// </summary>
		private static T findMenuItem<T>(DependencyObject parent, string headerTest) where T : DependencyObject
		{
			var t = parent as T;
			if (t != null)
				return t;

			var numberOfChildren = VisualTreeHelper.GetChildrenCount(parent);
			for (var i = 0; i < numberOfChildren; i++)
			{
				var child = findMenuItem<T>(VisualTreeHelper.GetChild(parent, i), headerTest);
				var childAsMenuItem = child as MenuItem;
				if (childAsMenuItem?.Header != null && childAsMenuItem.Header.Equals(headerTest))
					return child;
			}

			return null;
		}

		private void hookUpColorSchemeChangeEvent(Grid rootGrid)
		{
			ErrorHandler.DoWithErrorHandling(() => // Don't care if this doesn't hook up, not a big deal
			{
				var menuItem = findWpfItem<MenuItem>(rootGrid);
				// With no MenuItem in the tree, the grid's structure is logged for diagnosis and
				// _rootGrid stays null, so no change handler is attached.
				if (menuItem == null)
				{
					Logger.LogLine(LogVerbosity.Debug, "Couldn't enable VS Colour scheme monitoring");

					Logger.LogLine("(0) - " + rootGrid.GetType());
					logWpfDependencyGraph(rootGrid, 1);
					return;
				}

				_rootGrid = rootGrid;

				// Going through DependencyPropertyDescriptor fires ApplyThemeChanges on every
				// change to this grid's Background value.
				DependencyPropertyDescriptor.FromProperty(Panel.BackgroundProperty, typeof(Grid)).AddValueChanged(rootGrid, (e, i) => ApplyThemeChanges());

				Logger.LogLine("VS Colour scheme watching is now enabled");
				checkForColorSchemeChanged(rootGrid);
			});
		}

		private static void logWpfDependencyGraph(DependencyObject parent, int depth)
		{
			var numberOfChildren = VisualTreeHelper.GetChildrenCount(parent);
			for(var i = 0; i < numberOfChildren; i++)
			{
				// One log line per child index, indented by one tab per level of depth.
				Logger.LogLine(string.Format("({0}) - {1}", i, parent.GetType()).PrefixWithTabsNumberOfTimes(depth));
				logWpfDependencyGraph(VisualTreeHelper.GetChild(parent, i), depth + 1);
			}
		}

		public void ApplyThemeChanges()
		{
			// It seems the UI update comes slightly after the event is fired, let it settle a little...
			new TimerFactory().CreateTimer(TimeSpan.FromMilliseconds(100), () => QueuedActionHandler.QueueUIAction(queuedThemeChange), true);
		}

		private void queuedThemeChange()
		{
			checkForColorSchemeChanged(_rootGrid);
		}

		private void checkForColorSchemeChanged(Grid rootGrid)
		{
			// Expects both Background and the first MenuItem's Foreground to be SolidColorBrush
			// instances; the casts throw otherwise.
			var backgroundBrush = (SolidColorBrush)rootGrid.Background;
			if (_previousBackgroundColor != null && _previousBackgroundColor.Color == backgroundBrush.Color)
				return;

			var menuItem = findWpfItem<MenuItem>(rootGrid);
			var foregroundBrush = (SolidColorBrush)menuItem.Foreground;
			// The background is recorded before the highlight test. A check made while the item is
			// highlighted therefore publishes nothing, and later checks with the same background
			// stop at the earlier early return.
			_previousBackgroundColor = backgroundBrush;

			if(menuItem.IsHighlighted)
				return;
            
		    // Two exact foreground/background pairs are swapped for fixed colours before
		    // comparison and publishing.
		    if (isBlueTheme(foregroundBrush, backgroundBrush))
		    {
		        foregroundBrush = new SolidColorBrush(Color.FromArgb(255, 48, 48, 48));
		        backgroundBrush = new SolidColorBrush(Color.FromArgb(255, 230, 231, 232));
		    }
		    else if (isBlueTheme2019(foregroundBrush, backgroundBrush))
		    {
		        foregroundBrush = new SolidColorBrush(Color.FromArgb(255, 30, 30, 30));
		        backgroundBrush = new SolidColorBrush(Color.FromArgb(255, 247, 249, 254));
		    }

			// Publishes only when the pair differs from the last published pair, then records it;
			// alpha is always sent as 255.
			if (!foregroundBrush.Color.Equals(_knownForegroundColor) || !backgroundBrush.Color.Equals(_knownBackgroundColor))
			{
				Logger.LogLine("VS Colour scheme changed");

				EventRouter.Publish(new VsColorSchemeChangedEvent(new LightweightColor(255, foregroundBrush.Color.R, foregroundBrush.Color.G, foregroundBrush.Color.B), new LightweightColor(255, backgroundBrush.Color.R, backgroundBrush.Color.G, backgroundBrush.Color.B)));
				_knownForegroundColor = foregroundBrush.Color;
				_knownBackgroundColor = backgroundBrush.Color;
			}
		}

	    private bool isBlueTheme(SolidColorBrush foreground, SolidColorBrush background)
	    {
	        // Exact RGB match on both brushes; alpha is not compared.
	        return foreground.Color.R == 27 && foreground.Color.G == 41 && foreground.Color.B == 62 &&
	               background.Color.R == 41 && background.Color.G == 57 && background.Color.B == 85;
	    }

	    private bool isBlueTheme2019(SolidColorBrush foreground, SolidColorBrush background)
	    {
	        return foreground.Color.R == 30 && foreground.Color.G == 30 && foreground.Color.B == 30 &&
	               background.Color.R == 93 && background.Color.G == 107 && background.Color.B == 153;
	    }

	    public void AddStatusIconContainer(Func<double,FrameworkElement> getStatusIconContainerUsingIconHostThread)
		{
			// The callback gets the outer panel's current height and returns the container. The
			// container goes in at index 0 of the inner panel, ahead of any earlier containers.
			var statusContainer = getStatusIconContainerUsingIconHostThread(OuterStatusBarDockPanel.ActualHeight);
			DockPanel.SetDock(statusContainer, Dock.Right);

			InnerStatusBarDockPanel.Children.Insert(0, statusContainer);
		}
	}
}
