/*
 * Connects one editor document to runtime data inspection events, all scoped to that document's
 * file path and handled on the window thread. A request from the user interface shows a loading
 * jellybean near the request point. When a frame arrives, the jellybean is hidden, any message is
 * shown as a temporary error box, and an RdiOverlay is reused, rebuilt or closed. Overlay building
 * is deferred until the editor reports it is ready for attachment. SubscribeToEvents and
 * UnsubscribeFromEvents must be called as a pair with the same handlers and scopes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.RuntimeDataInspection.Aggregation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
	public class RdiEditorWindow
	{
	    /// <summary>
	    /// The jellybean is created on first use, added to the text window canvas once, and reused
	    /// for later requests.
	    /// </summary>
	    private WpfLoadingJellybean _rdiJellybean;

	    /// <summary>
	    /// This is the screen point of the latest request; both the jellybean and the error box are
	    /// placed relative to it.
	    /// </summary>
	    private System.Drawing.Point _rdiUiRequestPoint;

		/// <summary>
		/// Set when a frame is shown and cleared through the closeOverlay callback that the overlay
		/// receives.
		/// </summary>
		public RdiOverlay CurrentRdiOverlay;
		private Border _rdiErrorMessage;
		private ITimer _errorMessageTimer;
		private readonly IRdiIdeSpecificEditor _ideSpecificEditor;

		public RdiEditorWindow(IRdiIdeSpecificEditor ideSpecificEditor)
		{
		    _ideSpecificEditor = ideSpecificEditor;
			CurrentRdiOverlay = null;
		}

		public void Close()
		{
			// The jellybean is detached from its parent canvas before it is disposed.
			if (_rdiJellybean != null)
			{
				((Canvas)_rdiJellybean.Parent).Children.Remove(_rdiJellybean);
				_rdiJellybean.Dispose();
			}	
		}

		public void SubscribeToEvents()
		{
			// Document-scoped subscriptions ensure each editor window receives only events for its
			// own file; system disable uses a null scope.
			EventRouter.SubscribeTo<DelayedRdiScopeFrameProvidedEvent>(scopeFrameProvided, EventSubscriptionThread.Window, _ideSpecificEditor.DocumentFilePath);
			EventRouter.SubscribeTo<RdiScopeFrameRequestedEvent>(scopeFrameRequested, EventSubscriptionThread.Window, _ideSpecificEditor.DocumentFilePath);
			EventRouter.SubscribeTo<RdiScopeFrameAggregationRequestedEvent>(scopeFrameAggregationRequested, EventSubscriptionThread.Window, _ideSpecificEditor.DocumentFilePath);
			EventRouter.SubscribeTo<DelayedNavigateToRdiScopeInProgressEvent>(navigateToRdiScopeInProgress, EventSubscriptionThread.Window, _ideSpecificEditor.DocumentFilePath);
			EventRouter.SubscribeTo<RdiScopeToolTipInfoProvidedEvent>(rdiScopeToolTipInfoProvided, EventSubscriptionThread.Window, _ideSpecificEditor.DocumentFilePath);
			EventRouter.SubscribeTo<RdiScopeFrameRequestedUsingScopeEvent>(rdiScopeFrameRequestedUsingScopeEvent, EventSubscriptionThread.Window, _ideSpecificEditor.DocumentFilePath);
			EventRouter.SubscribeTo<RdiOverlayCloseRequestedEvent>(rdiOverlayCloseRequested, EventSubscriptionThread.Window, _ideSpecificEditor.DocumentFilePath);
			EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled, EventSubscriptionThread.Window, null);
		}

		/// <summary>
		/// Unsubscription must use the same handler and scope for each event type as in
		/// SubscribeToEvents.
		/// </summary>
		public void UnsubscribeFromEvents()
		{
			EventRouter.UnsubscribeFrom<DelayedRdiScopeFrameProvidedEvent>(scopeFrameProvided, _ideSpecificEditor.DocumentFilePath);
			EventRouter.UnsubscribeFrom<RdiScopeFrameRequestedEvent>(scopeFrameRequested, _ideSpecificEditor.DocumentFilePath);
			EventRouter.UnsubscribeFrom<RdiScopeFrameAggregationRequestedEvent>(scopeFrameAggregationRequested, _ideSpecificEditor.DocumentFilePath);
			EventRouter.UnsubscribeFrom<DelayedNavigateToRdiScopeInProgressEvent>(navigateToRdiScopeInProgress, _ideSpecificEditor.DocumentFilePath);
			EventRouter.UnsubscribeFrom<RdiScopeToolTipInfoProvidedEvent>(rdiScopeToolTipInfoProvided, _ideSpecificEditor.DocumentFilePath);
			EventRouter.UnsubscribeFrom<RdiScopeFrameRequestedUsingScopeEvent>(rdiScopeFrameRequestedUsingScopeEvent, _ideSpecificEditor.DocumentFilePath);
			EventRouter.UnsubscribeFrom<RdiOverlayCloseRequestedEvent>(rdiOverlayCloseRequested, _ideSpecificEditor.DocumentFilePath);
			EventRouter.UnsubscribeFrom<SystemDisabledEvent>(systemDisabled, null);
		}

		private void rdiOverlayCloseRequested(RdiOverlayCloseRequestedEvent e)
		{
			CurrentRdiOverlay?.CloseOverlay();
		}

		private void systemDisabled(SystemDisabledEvent e)
		{
			CurrentRdiOverlay?.CloseOverlay();
		}

		private void showJellybean(Guid progressActivityId, System.Drawing.Point uiRequestPoint)
		{
			// While the jellybean is visible, a new request neither moves it nor rebinds its
			// progress activity.
			if (_rdiJellybean != null && _rdiJellybean.Visibility == Visibility.Visible)
				return;

            _rdiUiRequestPoint = uiRequestPoint;

			if (_rdiJellybean == null)
			{
				_rdiJellybean = new WpfLoadingJellybean();
				_rdiJellybean.Initialise(true, () => _rdiJellybean.HideContent(), 
                    ProgressActivityType.DynamicScopeDataAnalysis);

			    _ideSpecificEditor.GetTextWindowCanvas().Children.Add(_rdiJellybean);
            }

		    // Each show binds the jellybean to the new progress activity and places it at the
		    // latest request point.
		    _rdiJellybean.SetProgressActivityId(progressActivityId);
		    positionWpfElementInCodeWindow(_rdiJellybean);
		}

        private void scopeFrameRequested(RdiScopeFrameRequestedEvent e)
        {
            // Only requests made from the user interface show the loading indicator.
            if (!e.ForUserInterface)
                return;

            _ideSpecificEditor.PrepareForAttachment(e.Identifier.SelectedLine);
            showJellybean(e.ProgressActivityId, e.UiRequestPoint);
        }

		private void scopeFrameAggregationRequested(RdiScopeFrameAggregationRequestedEvent e)
		{
			if (!e.ForUserInterface)
				return;

			_ideSpecificEditor.PrepareForAttachment(e.SelectedLine);
			showJellybean(e.ProgressActivityId, e.UiRequestPoint);
		}

		[SuppressMessage("ReSharper", "HeapView.CanAvoidClosure")]
		private void navigateToRdiScopeInProgress(DelayedNavigateToRdiScopeInProgressEvent e)
		{
			executeActionOnWindowReady(() =>
			{
				// The overlay already shows this request, so no loading indicator is needed.
				if (CurrentRdiOverlay != null && CurrentRdiOverlay.PresentableFrame.RequestId == e.ProgressActivityId)
					return;

				var viewportLineIndex = _ideSpecificEditor.ConvertDocumentLineIndexToViewportLineIndex(e.LineIndex);
				// Lines that are not in the viewport get no jellybean.
				if (viewportLineIndex < 0 || viewportLineIndex >= _ideSpecificEditor.LineCount)
					return;

				var topOfLine = _ideSpecificEditor.GetLineTop(viewportLineIndex);
				var windowRelativePosition = _ideSpecificEditor.GetLocationOnScreen(_ideSpecificEditor.GetTextWindowCanvas());

                // Example: window at screen (200, 300), line top 500, viewport top 450 gives
                // request point (300, 350); positioning then adds another 100 to X on the canvas.
                showJellybean(e.ProgressActivityId,
                    new System.Drawing.Point((int)(windowRelativePosition.X + 100),
                        (int)(topOfLine - _ideSpecificEditor.ViewportTop + windowRelativePosition.Y)));
			});
		}

		private void rdiScopeFrameRequestedUsingScopeEvent(RdiScopeFrameRequestedUsingScopeEvent e)
		{
		    // This only records the point, so a later error box or jellybean is placed there.
		    _rdiUiRequestPoint = e.UiRequestPoint;
		}

		private void rdiScopeToolTipInfoProvided(RdiScopeToolTipInfoProvidedEvent e)
		{
			// There may be no marker for the line, in which case the tooltip info is dropped.
			var marker = _ideSpecificEditor.GetMarkerForLine(e.LineIndex);
			marker?.ScopeToolTipInfoProvided(e);
		}

        private void positionWpfElementInCodeWindow(UIElement element)
        {
            Point pointInIdeWindow;
            // If screen-to-canvas conversion throws InvalidOperationException, the element is left
            // wherever it already is.
            try
            {
                pointInIdeWindow = _ideSpecificEditor.GetCanvasPointFromScreen(new Point(_rdiUiRequestPoint.X, _rdiUiRequestPoint.Y));
            }
            catch (InvalidOperationException)
            {
                return;
            }

            // The element sits 100 units to the right of the request point, at the same height.
            Canvas.SetLeft(element, pointInIdeWindow.X + 100);
            Canvas.SetTop(element, pointInIdeWindow.Y);
        }

	    private void showRdiErrorMessage(string message)
		{
			// Only one error box exists at a time; any previous box and its timer are removed
			// first.
			closeErrorMessage();

			_rdiErrorMessage = new Border {Padding = new Thickness(20)};

			var bg = _ideSpecificEditor.GetBackgroundColor();
			// The box background is the editor background tinted 20 toward its inverse, and the
			// text uses the full inverse, so both contrast with the editor.
			var brush = new SolidColorBrush(bg.Tint(bg.Invert(), 20).ToWpfColor());

			var stackPanel = new StackPanel {Visibility = Visibility.Visible, Background = brush};
			_rdiErrorMessage.Child = stackPanel;			
			stackPanel.Orientation = Orientation.Horizontal;

			var imageSource = RdiResources.Error;
			var image = new Image { Visibility = Visibility.Visible, Source = imageSource };
			stackPanel.Children.Add(image);

			var messageComponent = new Label
				                       {
					                       Visibility = Visibility.Visible,
					                       Foreground = new SolidColorBrush(bg.Invert().ToWpfColor()),
					                       FontWeight = FontWeights.Bold,
					                       Content = message
				                       };
			stackPanel.Children.Add(messageComponent);

			_ideSpecificEditor.GetTextWindowCanvas().Children.Add(_rdiErrorMessage);
			positionWpfElementInCodeWindow(_rdiErrorMessage);

			_rdiErrorMessage.Visibility = Visibility.Visible;

			// Start error timeout
			_errorMessageTimer = ServiceLocator.Get<ITimerFactory>().CreateTimer(TimeSpan.FromSeconds(4), closeErrorMessageFromTimer, true, false, false);
			_errorMessageTimer.Start();
		}

		private void closeErrorMessage()
		{
			// The timer is stopped even when no box is shown, so a pending timeout cannot act on a
			// later box.
			_errorMessageTimer?.Stop();
			_errorMessageTimer = null;

			if (_rdiErrorMessage == null)
				return;

			_ideSpecificEditor.GetTextWindowCanvas().Children.Remove(_rdiErrorMessage);
			_rdiErrorMessage = null;
		}

		private void closeErrorMessageFromTimer()
		{
			QueuedActionHandler.QueueUIAction(closeErrorMessage);
		}

		private void executeActionOnWindowReady(Action action)
		{
			// The action is queued until the editor reports it is ready for attachment; the
			// condition is rechecked with the value 50.
			QueuedActionHandler.QueueUIActionWhenConditionPasses(action, () => _ideSpecificEditor.IsEditorReadyForAttachment, 50);
		}

        private void scopeFrameProvided(DelayedRdiScopeFrameProvidedEvent e)
        {
            // A provided frame ends the loading display, whatever its content.
            if (_rdiJellybean != null)
				_rdiJellybean.HideContent();

			// The overlay is kept if this is the same request, or if the filters and scope match
			// and both selected lines are in the same document. This is decided before any close
			// step below can clear the overlay.
			var keepExistingOverlay = false;
			if (CurrentRdiOverlay != null && e.PresentableFrame != null)
			{
				keepExistingOverlay = CurrentRdiOverlay.PresentableFrame.RequestId == e.PresentableFrame.RequestId
				                      || (CurrentRdiOverlay.PresentableFrame.MatchesFiltersAndScope(e.PresentableFrame)
				                          && CurrentRdiOverlay.PresentableFrame.SelectedLine != null
				                          && e.PresentableFrame.SelectedLine != null
				                          && CurrentRdiOverlay.PresentableFrame.SelectedLine.DocumentFilePath == e.PresentableFrame.SelectedLine.DocumentFilePath
				                      );
			}

			// A message is shown even when a top frame is also present.
			if (e.PresentableFrame.Message != null)
				showRdiErrorMessage(e.PresentableFrame.Message);

			// A frame with no top frame closes any overlay and builds nothing.
			if (e.PresentableFrame.TopFrame == null)
			{
				CurrentRdiOverlay?.CloseOverlay();

                return;
			}

			// Only request ids are compared, so this is published even when the overlay is later
			// kept because filters and scope match.
			if (CurrentRdiOverlay != null && CurrentRdiOverlay.PresentableFrame.RequestId != e.PresentableFrame.RequestId)
				EventRouter.Publish(new RdiOverlayClosedEvent(CurrentRdiOverlay.PresentableFrame.RequestId, _ideSpecificEditor.DocumentFilePath));

			if (e.PresentableFrame.NavigationOriginLineIndex >= 0)
				EventRouter.Publish(new JumpToDocumentLineRequestedEvent(_ideSpecificEditor.DocumentFilePath, e.PresentableFrame.NavigationOriginLineIndex+1));

			executeActionOnWindowReady(() =>
						   {
							   using (new PerformanceCriticalSection("BuildVisibleScopeFrame:" + _ideSpecificEditor.DocumentFilePath, 100))
							   {
								   // Both lookups throw KeyNotFoundException if the top frame's
								   // scope id is missing from the maps.
								   var topScopeLineIndex = e.PresentableFrame.ScopeStartLineIndexesByScopeDurableId[e.PresentableFrame.TopFrame.Scope.DurableId];
								   var bottomScopeLineIndex = e.PresentableFrame.ScopeEndLineIndexesByScopeDurableId[e.PresentableFrame.TopFrame.Scope.DurableId];
								  
								   // It's best to expand the whole scope to the bottom, so data point popups don't reposition the rendering if they go off the apparent end of the scope
							       _ideSpecificEditor.ExpandRegionsBetween(topScopeLineIndex, bottomScopeLineIndex);

								   // Move the top index up to ensure it captures data points above it.
								   foreach (var marker in e.PresentableFrame.MarkerLocationByDataPoint.Values)
								   {
									   // Null markers compare as false and are skipped. Example:
									   // top 12 and a marker label on 9 move the top to 9.
									   if (marker?.LabelLineIndex < topScopeLineIndex)
										   topScopeLineIndex = marker.LabelLineIndex;
								   }

								   // Each module extension contributes its registered handlers,
								   // flattened into one sequence.
								   var dataTypeHandlers = ModuleExtensionLocator
									    .GetModuleExtensions<IRdiDataTypeHandlerExtension>()
										.SelectMany(x => x.GetRegisteredHandlers());

								   var backgroundColor = _ideSpecificEditor.GetBackgroundColor();
								   
								   // A kept overlay is only reset to the new line range; otherwise
								   // the old one is closed and a new one is built.
								   if (keepExistingOverlay)
										CurrentRdiOverlay.Reset(topScopeLineIndex, bottomScopeLineIndex);
								   else
								   {
								       CurrentRdiOverlay?.CloseOverlay();

                                       // Text is white on dark backgrounds and black otherwise.
                                       // ToDictionary throws on duplicate CilTypeId, and each
                                       // handler gets a new viewer instance created through
                                       // Activator.
                                       CurrentRdiOverlay = new RdiOverlay(_ideSpecificEditor.DocumentFilePath,
									        _ideSpecificEditor.GetTextWindowCanvas(), _ideSpecificEditor, _ideSpecificEditor.GetWindowBufferContent(),
									        backgroundColor.IsDark ? LightweightColor.Colors.White : LightweightColor.Colors.Black, backgroundColor,
									        topScopeLineIndex, bottomScopeLineIndex, closeOverlay,
									        dataTypeHandlers.ToDictionary(h => h.CilTypeId, h => (IRdiDataViewer)Activator.CreateInstance(h.DataViewerType.ResolvedType)));
								   }

								   // Both the reused and the new overlay receive the frame and its
								   // data point filters here.
								   CurrentRdiOverlay.AssignFrame(e.PresentableFrame, e.PresentableFrame.DataPointFilters);
							   }
						   });
        }

        /// <summary>
        /// Passed to each new overlay so the overlay can clear this reference when it closes.
        /// </summary>
        private void closeOverlay()
	    {
	        CurrentRdiOverlay = null;
	    }

        /// <summary>
        /// The overlay is realigned before the editor is told its layout changed.
        /// </summary>
        public void AlignWithVisualLayout()
        {
			CurrentRdiOverlay?.AlignWithVisualLayout(false);

			_ideSpecificEditor.OnLayoutChanged();
        }

        /// <summary>
        /// The command context receives an overlay object only while an overlay is open.
        /// </summary>
        public void PrepareCommandContext(CommandContext context)
	    {
	        if (CurrentRdiOverlay != null)
	            context.WithObject(new RdiOverlayInContext(CurrentRdiOverlay.DocumentFilePath));
	    }

		public void AlignAllRenderableElementsWithViewport()
		{
			CurrentRdiOverlay?.AlignAllRenderableElementsWithViewport();
		}
	}
}
