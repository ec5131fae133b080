/*
 * Drives the runtime data inspection display for one editor document. It subscribes to router
 * events keyed by the editor's document path, shows a loading jellybean while a scope frame is
 * being collected, and builds or reuses an RdiOverlay when the frame arrives. Request events
 * record the screen point of the request, which later places the jellybean or an error banner on
 * the editor's text canvas. Overlay construction waits in the UI action queue until the editor
 * reports it is ready for attachment. CurrentRdiOverlay is the shared state: these handlers
 * replace, reset or close it, and the overlay's close callback clears it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Client.Model;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.RuntimeDataInspection.Aggregation;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Events;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Threading;
using nCrunch.TestExecution;
using TextBox = System.Windows.Controls.TextBox;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiEditorWindow
    {
        /// <summary>
        /// Null when no overlay is shown; closeOverlay, passed to each new overlay as its close
        /// callback, sets it back to null.
        /// </summary>
        public RdiOverlay CurrentRdiOverlay;
        private readonly IRdiIdeSpecificEditor _ideSpecificEditor;
        /// <summary>
        /// Created on first need and reused afterwards; its visibility tells showJellybean whether
        /// a request is already being displayed.
        /// </summary>
        private WpfLoadingJellybean _rdiJellybean;
        /// <summary>
        /// Screen point of the latest request, converted to canvas coordinates whenever the
        /// jellybean or error banner is placed.
        /// </summary>
        private System.Drawing.Point _rdiUiRequestPoint;
        private Border _rdiErrorMessage;
        /// <summary>
        /// Non-null only while a banner's timed removal is pending.
        /// </summary>
        private ITimer _errorMessageTimer;

        public RdiEditorWindow(IRdiIdeSpecificEditor ideSpecificEditor)
        {
            _ideSpecificEditor = ideSpecificEditor;
            CurrentRdiOverlay = null;
        }

        public void Close()
        {
            if (_rdiJellybean != null)
            {
                ((Canvas) _rdiJellybean.Parent).Children.Remove(_rdiJellybean);
                _rdiJellybean.Dispose();
            }
        }

        public void SubscribeToEvents()
        {
            // Every subscription except SystemDisabledEvent is keyed by the document path read at
            // this moment, and UnsubscribeFromEvents reads the path again, so both must see the
            // same path for the handlers to be removed. Handlers run on the post-event thread.
            EventRouter.SubscribeTo<DelayedRdiScopeFrameProvidedEvent>(scopeFrameProvided,
                EventSubscriptionThread.PostEventThread, _ideSpecificEditor.DocumentFilePath);

            EventRouter.SubscribeTo<RdiScopeFrameRequestedEvent>(scopeFrameRequested, EventSubscriptionThread.PostEventThread,
                _ideSpecificEditor.DocumentFilePath);

            EventRouter.SubscribeTo<RdiScopeFrameAggregationRequestedEvent>(scopeFrameAggregationRequested,
                EventSubscriptionThread.PostEventThread, _ideSpecificEditor.DocumentFilePath);

            EventRouter.SubscribeTo<DelayedNavigateToRdiScopeInProgressEvent>(navigateToRdiScopeInProgress,
                EventSubscriptionThread.PostEventThread, _ideSpecificEditor.DocumentFilePath);

            EventRouter.SubscribeTo<ModelEvents.RdiScopeToolTipInfoProvidedEvent>(rdiScopeToolTipInfoProvided,
                EventSubscriptionThread.PostEventThread, _ideSpecificEditor.DocumentFilePath);

            EventRouter.SubscribeTo<ModelEvents.RdiScopeFrameRequestedUsingScopeEvent>(rdiScopeFrameRequestedUsingScopeEvent,
                EventSubscriptionThread.PostEventThread, _ideSpecificEditor.DocumentFilePath);

            EventRouter.SubscribeTo<RdiOverlayCloseRequestedEvent>(rdiOverlayCloseRequested,
                EventSubscriptionThread.PostEventThread, _ideSpecificEditor.DocumentFilePath);

            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled, EventSubscriptionThread.PostEventThread);
        }

        public void UnsubscribeFromEvents()
        {
            EventRouter.UnsubscribeFrom<DelayedRdiScopeFrameProvidedEvent>(scopeFrameProvided, _ideSpecificEditor.DocumentFilePath);
            EventRouter.UnsubscribeFrom<RdiScopeFrameRequestedEvent>(scopeFrameRequested, _ideSpecificEditor.DocumentFilePath);
            EventRouter.UnsubscribeFrom<RdiScopeFrameAggregationRequestedEvent>(scopeFrameAggregationRequested,
                _ideSpecificEditor.DocumentFilePath);
            EventRouter.UnsubscribeFrom<DelayedNavigateToRdiScopeInProgressEvent>(navigateToRdiScopeInProgress,
                _ideSpecificEditor.DocumentFilePath);
            EventRouter.UnsubscribeFrom<ModelEvents.RdiScopeToolTipInfoProvidedEvent>(rdiScopeToolTipInfoProvided,
                _ideSpecificEditor.DocumentFilePath);
            EventRouter.UnsubscribeFrom<ModelEvents.RdiScopeFrameRequestedUsingScopeEvent>(rdiScopeFrameRequestedUsingScopeEvent,
                _ideSpecificEditor.DocumentFilePath);
            EventRouter.UnsubscribeFrom<RdiOverlayCloseRequestedEvent>(rdiOverlayCloseRequested, _ideSpecificEditor.DocumentFilePath);
            // SystemDisabledEvent was subscribed without a path, so it is removed with null.
            EventRouter.UnsubscribeFrom<SystemDisabledEvent>(systemDisabled, null);
        }

        private void rdiOverlayCloseRequested(RdiOverlayCloseRequestedEvent e)
        {
            if (CurrentRdiOverlay != null)
                CurrentRdiOverlay.CloseOverlay();
        }

        private void systemDisabled(SystemDisabledEvent e)
        {
            if (CurrentRdiOverlay != null)
                CurrentRdiOverlay.CloseOverlay();
        }

        private void showJellybean(Guid progressActivityId, System.Drawing.Point uiRequestPoint)
        {
            // A visible jellybean means a request is already showing progress, so a second request
            // neither moves it nor changes its activity id.
            if (_rdiJellybean != null && _rdiJellybean.Visibility == Visibility.Visible)
                return;

            _rdiUiRequestPoint = uiRequestPoint;

            if (_rdiJellybean == null)
            {
                _rdiJellybean = new WpfLoadingJellybean();
                _rdiJellybean.Initialise(true, () => _rdiJellybean.HideContent(), ProgressActivityType.RdiCollectionTask);
                _ideSpecificEditor.GetTextWindowCanvas().Children.Add(_rdiJellybean);
            }

            // A reused jellybean is bound to the new activity id and placed again at the latest
            // request point.
            _rdiJellybean.SetProgressActivityId(progressActivityId);
            positionWpfElementInCodeWindow(_rdiJellybean);
        }

        private void scopeFrameRequested(RdiScopeFrameRequestedEvent e)
        {
            // Requests not made for the user interface get neither editor preparation nor a
            // jellybean.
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

        private void navigateToRdiScopeInProgress(DelayedNavigateToRdiScopeInProgressEvent e)
        {
            executeActionOnWindowReady(() =>
            {
                // If the overlay already shows the frame for this activity, there is nothing left
                // to wait for.
                if (CurrentRdiOverlay != null && CurrentRdiOverlay.PresentableFrame.RequestId == e.ProgressActivityId)
                    return;

                var visibleLine = _ideSpecificEditor.ConvertDocumentLineIndexToViewportLineIndex(e.LineIndex);
                // The document line is mapped to a viewport line first, and a line outside the
                // viewport gets no jellybean.
                if (visibleLine < 0 || visibleLine >= _ideSpecificEditor.LineCount)
                    return; // Edge case - cancel the task if it's no longer visible

                var lineTop = _ideSpecificEditor.GetLineTop(visibleLine);
                var editorLocation = _ideSpecificEditor.GetLocationOnScreen(_ideSpecificEditor.GetTextWindowCanvas());
                // Builds a screen point 100 to the right of the canvas's screen left, at the
                // line's top minus the viewport top plus the canvas's screen top. Example: canvas
                // at screen (300,200), line top 480 and viewport top 400 give (400,280).
                // positionWpfElementInCodeWindow then adds another 100 to the converted x.
                showJellybean(e.ProgressActivityId, new System.Drawing.Point((int) (editorLocation.X + 100), (int) (lineTop - _ideSpecificEditor.ViewportTop + editorLocation.Y)));
            });
        }

        private void rdiScopeFrameRequestedUsingScopeEvent(ModelEvents.RdiScopeFrameRequestedUsingScopeEvent e)
        {
            // Only the point is stored; this event shows nothing, but later placements of the
            // jellybean or banner use it.
            _rdiUiRequestPoint = e.UiRequestPoint;
        }

        private void rdiScopeToolTipInfoProvided(ModelEvents.RdiScopeToolTipInfoProvidedEvent e)
        {
            // Tool-tip info for a line without a marker is dropped.
            var marker = _ideSpecificEditor.GetMarkerForLine(e.LineIndex);
            if (marker != null)
                marker.ScopeToolTipInfoProvided(e);
        }

        private void positionWpfElementInCodeWindow(UIElement element)
        {
            Point editorPoint;

            try
            {
                // The element is placed 100 to the right of the converted point, at the same
                // height.
                editorPoint = _ideSpecificEditor.GetCanvasPointFromScreen(new Point(_rdiUiRequestPoint.X, _rdiUiRequestPoint.Y));
            }
            catch (InvalidOperationException) // Can happen if the editor is destroyed already
            {
                // When the conversion throws, the element keeps whatever position it already had.
                return;
            }

            Canvas.SetLeft(element, editorPoint.X + 100);
            Canvas.SetTop(element, editorPoint.Y);
        }

        private void showRdiErrorMessage(string message)
        {
            // Only one banner exists at a time: any earlier banner and its timer are removed
            // first.
            closeErrorMessage();

            _rdiErrorMessage = new Border {Padding = new Thickness(20)};
            var backgroundColor = _ideSpecificEditor.GetBackgroundColor();
            // The banner background is built from the editor background and its inverse, and the
            // text uses the plain inverse, so its colours follow the editor's theme.
            var borderBrush = new SolidColorBrush(backgroundColor.Tint(backgroundColor.Invert(), 20).ToWpfColor());
            var panel = new StackPanel {Visibility = Visibility.Visible, Background = borderBrush};
            _rdiErrorMessage.Child = panel;

            panel.Orientation = Orientation.Horizontal;

            var messageBox = new Image {Visibility = Visibility.Visible, Source = RdiResources.Error};
            panel.Children.Add(messageBox);
            var errorMessageText = new Label
            {
                Visibility = Visibility.Visible,
                Foreground = new SolidColorBrush(backgroundColor.Invert().ToWpfColor()),
                FontWeight = FontWeights.Bold,
                Content = message
            };
            panel.Children.Add(errorMessageText);

            _ideSpecificEditor.GetTextWindowCanvas().Children.Add(_rdiErrorMessage);
            positionWpfElementInCodeWindow(_rdiErrorMessage);

            _rdiErrorMessage.Visibility = Visibility.Visible;

            // After four seconds the callback queues closeErrorMessage as a UI action, because
            // removing the banner changes the canvas.
            _errorMessageTimer = ServiceLocator.Get<ITimerFactory>().CreateTimer(
                TimeSpan.FromSeconds(4), closeErrorMessageFromTimer, true, false, false);
            _errorMessageTimer.Start();
        }

        private void closeErrorMessage()
        {
            // The timer is stopped and dropped even when no banner exists, so repeated calls do
            // nothing further.
            if (_errorMessageTimer != null)
                _errorMessageTimer.Stop();

            _errorMessageTimer = null;

            if (_rdiErrorMessage == null)
                return;

            _ideSpecificEditor.GetTextWindowCanvas().Children.Remove(_rdiErrorMessage);
            _rdiErrorMessage = null;
        }

        private void closeErrorMessageFromTimer()
        {
            QueuedActionHandler.QueueUIAction(() => closeErrorMessage(), false);
        }

        private void executeActionOnWindowReady(Action action)
        {
            QueuedActionHandler.QueueUIActionWhenConditionPasses(action, () => _ideSpecificEditor.IsEditorReadyForAttachment, 50);
        }

        private void scopeFrameProvided(DelayedRdiScopeFrameProvidedEvent e)
        {
            // The frame has arrived, so the loading content is hidden first, even if the frame
            // turns out to be null or empty.
            if (_rdiJellybean != null)
                _rdiJellybean.HideContent();

            var keepExistingOverlay = false;

            // The overlay is kept when the new frame answers the same request, or when it matches
            // the current frame's filters and scope and both selected lines are non-null and in
            // the same file. Because && binds tighter than ||, a matching request id alone is
            // enough.
            if (CurrentRdiOverlay != null && e.PresentableFrame != null)
                keepExistingOverlay = CurrentRdiOverlay.PresentableFrame.RequestId == e.PresentableFrame.RequestId ||
                                      CurrentRdiOverlay.PresentableFrame.MatchesFiltersAndScope(e.PresentableFrame) &&
                                         CurrentRdiOverlay.PresentableFrame.SelectedLine != null &&
                                         e.PresentableFrame.SelectedLine != null &&
                                         CurrentRdiOverlay.PresentableFrame.SelectedLine.DocumentFilePath == e.PresentableFrame.SelectedLine.DocumentFilePath;

            // A message is shown as a banner even when the frame also has data to draw.
            if (e.PresentableFrame != null && e.PresentableFrame.Message != null)
                showRdiErrorMessage(e.PresentableFrame.Message);

            // With no frame or no top frame there is nothing to draw, so any overlay still open is closed.
            if (e.PresentableFrame == null || e.PresentableFrame.TopFrame == null)
            {
                if (CurrentRdiOverlay != null)
                    CurrentRdiOverlay.CloseOverlay();
                return;
            }

            // Listeners are told the old request's overlay is gone whenever a different request
            // arrives, including when the overlay itself is kept and reset.
            if (CurrentRdiOverlay != null && CurrentRdiOverlay.PresentableFrame.RequestId != e.PresentableFrame.RequestId)
                EventRouter.Publish(new RdiOverlayClosedEvent(CurrentRdiOverlay.PresentableFrame.RequestId, _ideSpecificEditor.DocumentFilePath));

            // A non-negative origin index asks for a jump to that line; the published line number
            // is the index plus one, with column 1.
            if (e.PresentableFrame.NavigationOriginLineIndex >= 0)
                EventRouter.Publish(new JumpToDocumentLineRequestedEvent(_ideSpecificEditor.DocumentFilePath, e.PresentableFrame.NavigationOriginLineIndex + 1, 1));

            executeActionOnWindowReady(() =>
            {
                using (new PerformanceCriticalSection("BuildVisibleScopeFrame:" + _ideSpecificEditor.DocumentFilePath, 100))
                {
                    // Both lookups use the top frame's scope id and expect the frame's maps to
                    // contain it.
                    var firstVisibleLine = e.PresentableFrame.ScopeStartLineIndexesByScopeDurableId[e.PresentableFrame.TopFrame.Scope.DurableId];
                    var lastVisibleLine = e.PresentableFrame.ScopeEndLineIndexesByScopeDurableId[e.PresentableFrame.TopFrame.Scope.DurableId];

                    // Collapsed regions are expanded only over the scope's own range, before that
                    // range is widened for labels.
                    _ideSpecificEditor.ExpandRegionsBetween(firstVisibleLine, lastVisibleLine);

                    foreach (var dataPointLocation in e.PresentableFrame.MarkerLocationByDataPoint.Values)
                    {
                        if (dataPointLocation != null)
                        {
                            if (dataPointLocation.LabelLineIndex < firstVisibleLine)
                                firstVisibleLine = dataPointLocation.LabelLineIndex;
                        }
                    }

                    // Every registered handler adds one viewer instance keyed by its CIL type id;
                    // ToDictionary throws if two handlers share an id.
                    var dataViewerHandlers = ModuleExtensionLocator.GetModuleExtensions<IRdiDataTypeHandlerExtension>().SelectMany(x => x.GetRegisteredHandlers());
                    var editorBackgroundColor = _ideSpecificEditor.GetBackgroundColor();

                    // A kept overlay only has its line range reset; a replaced one is closed
                    // before the new overlay is built.
                    if (keepExistingOverlay)
                    {
                        CurrentRdiOverlay.Reset(firstVisibleLine, lastVisibleLine);
                    }
                    else
                    {
                        if (CurrentRdiOverlay != null)
                            CurrentRdiOverlay.CloseOverlay();

                        // The foreground is white on a dark editor background and black otherwise.
                        CurrentRdiOverlay = new RdiOverlay(_ideSpecificEditor.DocumentFilePath, _ideSpecificEditor.GetTextWindowCanvas(), _ideSpecificEditor,
                            _ideSpecificEditor.GetWindowBufferContent(), editorBackgroundColor.IsDark ? LightweightColor.Colors.White : LightweightColor.Colors.Black, editorBackgroundColor, firstVisibleLine, lastVisibleLine,
                            closeOverlay, dataViewerHandlers.ToDictionary(h => h.CilTypeId, h => (IRdiDataViewer) Activator.CreateInstance(h.DataViewerType.ResolvedType)));
                    }
                    // Whether kept or new, the overlay receives the new frame and its data point
                    // filters last.
                    CurrentRdiOverlay.AssignFrame(e.PresentableFrame, e.PresentableFrame.DataPointFilters);
                }
            });
        }

        private void closeOverlay()
        {
            CurrentRdiOverlay = null;
        }

        public void AlignWithVisualLayout()
        {
            if (CurrentRdiOverlay != null)
                CurrentRdiOverlay.AlignWithVisualLayout(false);
            // The editor is told about the layout change even when no overlay exists.
            _ideSpecificEditor.OnLayoutChanged();
        }

        public void PrepareCommandContext(CommandContext context)
        {
            // Commands see an overlay in their context only while one is open.
            if (CurrentRdiOverlay != null)
                context.WithObject(new RdiOverlayInContext(CurrentRdiOverlay.DocumentFilePath));
        }

        public void AlignAllRenderableElementsWithViewport()
        {
            if (CurrentRdiOverlay != null)
                CurrentRdiOverlay.AlignAllRenderableElementsWithViewport();
        }
    }
}
