/*
 * Connects UI request events to the windows and popups that serve them. The constructor subscribes
 * one handler per event type, each run on the subscriber thread, and overload resolution picks the
 * Activate that matches the event. Each handler fetches its window or popup from the service
 * locator when it runs and passes the event's data on.
 */
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI
{
	public class UIWindowLauncher
	{
		public UIWindowLauncher() {
			EventRouter.SubscribeTo<ConfigureComponentsEvent>( ConfigureComponents, EventSubscriptionThread.SubscriberThread );

			EventRouter.SubscribeTo<ExceptionPopupRequestedEvent>( Activate, EventSubscriptionThread.SubscriberThread );
			EventRouter.SubscribeTo<TestListPopupRequestedEvent>( Activate, EventSubscriptionThread.SubscriberThread );
			EventRouter.SubscribeTo<FocusOnTestRequestedEvent>( Activate, EventSubscriptionThread.SubscriberThread );
			EventRouter.SubscribeTo<ShowCurrentLineMenuRequestedEvent>( Activate, EventSubscriptionThread.SubscriberThread );
		}

		private void Activate( ShowCurrentLineMenuRequestedEvent evt ) {
			// The command context carries the marker's position, line number and file path plus
			// the parent window, so the menu is built for that document line.
			var context = evt.Marker.CreateCommandContext( evt.Position, evt.DocumentLine.LineNumber, evt.DocumentLine.DocumentFilePath )
				.WithObject( evt.ParentWindow );

			// The parent window's scaling factor is passed along with the raw event coordinates
			// when the menu is opened.
			var scalingFactor = ServiceLocator.Get<IUIScaling>().GetScalingFactor( evt.ParentWindow );

			ContextMenuHelper.OpenContextMenuAtLocation( context, scalingFactor, evt.Position.X, evt.Position.Y );
		}

		private void Activate( FocusOnTestRequestedEvent request )
		{
			// The tests window is shown and focused before the test is focused inside it.
			TestsWindow.ShowAndFocus();
			TestsWindow.FocusOnTest( request.TestName );
		}

		private void Activate( TestListPopupRequestedEvent arg )
		{
			var popup = ServiceLocator.Get<ITestListCoveragePopup>();
			popup.OpenPopup( arg.Marker, arg.Position, arg.ParentWindow, arg.DocumentLine );
		}

		private void Activate( ExceptionPopupRequestedEvent arg )
		{
			var popup = ServiceLocator.Get<IExceptionCoveragePopup>();
			popup.OpenPopup( arg.TestsByName, arg.Marker, arg.Position, arg.ParentWindow, arg.DocumentLine );
		}

		private void ConfigureComponents( ComponentUniqueName[] components )
		{
			var configurationWindow = ServiceLocator.Get<IConfigurationWindow>();
			// Components are selected in the configuration window before the tool window is
			// created and shown.
			configurationWindow.SelectComponents( components );
			ServiceLocator.Get<IVsPackageServiceProvider>().CreateComponentConfigToolWindow().Show();
		}

		private void ConfigureComponents( ConfigureComponentsEvent request )
		{
			// Unwraps the event so that the array overload does the work.
			ConfigureComponents( request.Components );
		}
	}
}
