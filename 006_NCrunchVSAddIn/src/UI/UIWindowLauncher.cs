/*
 * Subscribes to event-router requests for popups, menus and tool windows, and turns each into a
 * call on a service resolved from the service locator when the event arrives. The constructor does
 * all the subscribing, so an instance must be created for any of these requests to be handled.
 * Test list popups are the only subscription bound explicitly to the UI thread. Most handlers pass
 * event fields straight through; the context menu handler also builds a command context from the
 * marker.
 */
using nCrunch.Client;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Logging;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.TestTree;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.VSAddIn.UI.Rdi;
using nCrunch.VSAddIn.WpfUI.Rdi;
using System.Windows;

namespace nCrunch.VSAddIn.UI
{
    /// <summary>
    /// This service is a responder for Event-Piping layer, which is used to launching UI windows
    /// </summary>
    public class UIWindowLauncher
	{
		public UIWindowLauncher()
		{
			EventRouter.SubscribeTo<ConfigureComponentsEvent>(e => configureComponents(e.Components));
			EventRouter.SubscribeTo<ExceptionPopupRequestedEvent>(exceptionPopupRequested);
			EventRouter.SubscribeTo<TestListPopupRequestedEvent>(testListPopupRequested, EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<FocusOnTestRequestedEvent>(focusOnTestRequested);
			EventRouter.SubscribeTo<ShowCurrentLineMenuRequestedEvent>(showCurrentLineMenu);
			EventRouter.SubscribeTo<RdiFrameSelectionPopupRequestedEvent>(rdiFrameSelectionRequested);
			EventRouter.SubscribeTo<RdiDataPointSearchPopupRequestedEvent>(rdiDataPointSearchPopupRequested);
		}

		private void rdiFrameSelectionRequested(RdiFrameSelectionPopupRequestedEvent e)
		{
			ServiceLocator.Get<IRdiFrameSelectionPopup>().OpenPopup(e.Position, e.ParentWindow, e.PopupInfo);
		}

		private void rdiDataPointSearchPopupRequested(RdiDataPointSearchPopupRequestedEvent e)
		{
			ServiceLocator.Get<IRdiDataPointSearchPopup>().OpenPopup(e.Position, e.ParentWindow, e.PopupInfo);
		}

		/// <summary>
		/// The command context carries the position, the line number and file path from the event's
		/// document line, and the parent window; the menu is scaled by that window's scaling
		/// factor.
		/// </summary>
		private void showCurrentLineMenu(ShowCurrentLineMenuRequestedEvent e)
		{
			var commandContext = e.Marker
				.CreateCommandContext(e.Position, e.DocumentLine.LineNumber, e.DocumentLine.DocumentFilePath)
				.WithObject(e.ParentWindow);

			ContextMenuHelper.OpenContextMenuAtLocation(commandContext, ServiceLocator.Get<IUIScaling>().GetScalingFactor(e.ParentWindow), e.Position.X, e.Position.Y);
		}

		/// <summary>
		/// The tests window is shown and focused before the named test is focused in it.
		/// </summary>
		private void focusOnTestRequested(FocusOnTestRequestedEvent e)
		{
			TestsWindow.ShowAndFocus();
			TestsWindow.FocusOnTest(e.TestName);
		}

		private void testListPopupRequested(TestListPopupRequestedEvent e)
		{
			ServiceLocator.Get<ITestListCoveragePopup>().OpenPopup(e.Marker, e.Position, e.ParentWindow, e.DocumentLine);
		}

		private void exceptionPopupRequested(ExceptionPopupRequestedEvent e)
		{
			ServiceLocator.Get<IExceptionCoveragePopup>().OpenPopup(e.TestsByName, e.Marker, e.Position, e.ParentWindow, e.DocumentLine);
		}

		/// <summary>
		/// Components are selected in the configuration window before the tool window is created
		/// and shown.
		/// </summary>
		private void configureComponents(ComponentUniqueName[] components)
		{
			ServiceLocator.Get<IConfigurationWindow>().SelectComponents(components);
			ServiceLocator.Get<IPackageServiceProvider>().CreateComponentConfigToolWindow().Show();
		}
	}
}
