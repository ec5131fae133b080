/*
 * Draws a translucent WPF canvas over a range of editor lines and fills it with runtime-data
 * markers, control-flow markers, connections and frame controls for one presentable scope frame.
 * The constructor attaches the overlay to its parent canvas and subscribes to router events.
 * AssignFrame stores the frame and calls AlignWithVisualLayout, which sizes the canvas and then
 * walks the frame tree, creating or reusing elements kept in dictionaries keyed by durable ids.
 * User selections and filter changes either publish a request for a new top-level frame or switch
 * sub-frames locally. Document edits remap line and column indexes in place, and CloseOverlay
 * detaches the overlay, unsubscribes and publishes a closed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.RuntimeDataInspection.Aggregation;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
	/// <summary>
	/// Every visual element is a child of this canvas, and it is also cached in one of the
	/// dictionaries below. Placing a frame again therefore updates the existing element rather than
	/// adding a duplicate child.
	/// </summary>
	public class RdiOverlay : Canvas
	{
		/// <summary>
		/// Each Ensure method first looks up its element here by durable id and creates it only on
		/// a miss, so each data point has at most one marker.
		/// </summary>
		private readonly Dictionary<RdiDataPointDurableId, RdiDataPointMarker> _dataPointMarkersById = new Dictionary<RdiDataPointDurableId, RdiDataPointMarker>();
		private readonly Dictionary<RdiControlFlowLineDurableId, RdiControlFlowMarker> _controlFlowMarkersById = new Dictionary<RdiControlFlowLineDurableId, RdiControlFlowMarker>();
		/// <summary>
		/// Keyed by origin/destination path. removeControlFlowConnections removes all of these from
		/// Children and clears the map, so they can be rebuilt after a sub-level frame switch.
		/// </summary>
		private readonly Dictionary<RdiControlFlowPath, RdiControlFlowConnection> _controlFlowConnectionsByPath = new Dictionary<RdiControlFlowPath, RdiControlFlowConnection>();
		private readonly Dictionary<RdiDataPointDurableId, RdiForwardNavigationButton> _navigationButtonsById = new Dictionary<RdiDataPointDurableId, RdiForwardNavigationButton>();
		private readonly Dictionary<RdiScopeDurableId, RdiFrameControls> _frameControlsById = new Dictionary<RdiScopeDurableId, RdiFrameControls>();
		/// <summary>
		/// Frames whose elements are currently placed. linkControlFlowLineMarkers skips any frame
		/// not in this set, and changeSubLevelScope removes the frame it switches away from.
		/// </summary>
		private readonly HashSet<RdiScopeFrame> _selectedScopeFrames = new HashSet<RdiScopeFrame>();
		/// <summary>
		/// AssignFrame replaces this list with a copy of the filters it is given. A snapshot array
		/// of it is sent with every frame request.
		/// </summary>
		public List<RdiDataPointFilter> ActiveFilters = new List<RdiDataPointFilter>();

		private IRdiIdeSpecificEditor _editorWindow;
		private RdiDescriptionPanel _descriptionPanel;
		private Action _onClose;
		private SolidColorBrush _lineBrush;
		private RdiRenderingSystem _renderingSystem;
		/// <summary>
		/// Set by the first CloseOverlay call so that later calls return without repeating the
		/// teardown.
		/// </summary>
		private bool _isClosed;

		/// <summary>
		/// Creates the rendering system before Reset so that later placement can use it.
		/// PresentableFrame stays unset until AssignFrame is called. Tooltips suppressed here are
		/// restored in CloseOverlay.
		/// </summary>
		public RdiOverlay(FilePath documentFilePath, Canvas parent, IRdiIdeSpecificEditor editorWindow, UpdatedEditorContent windowContent, LightweightColor foregroundColor, LightweightColor backgroundColor, int startLineIndex, int endLineIndex, Action onClose, Dictionary<ulong, IRdiDataViewer> dataViewersByDataTypeHandlerId)
		{
			DocumentFilePath = documentFilePath;
			_editorWindow = editorWindow;
			_renderingSystem = new RdiRenderingSystem(editorWindow, windowContent, this, foregroundColor, backgroundColor, dataViewersByDataTypeHandlerId);
			_onClose = onClose;

			// An alpha of 25 out of 255 gives a tint of roughly 10% of the foreground colour
			// behind the markers. Freezing the brush makes it read-only.
			Background = new SolidColorBrush(Color.FromArgb(25, foregroundColor.Red, foregroundColor.Green, foregroundColor.Blue));
			Background.Freeze();

			// The same colour, fully opaque.
			_lineBrush = new SolidColorBrush(Color.FromArgb(255, foregroundColor.Red, foregroundColor.Green, foregroundColor.Blue));
			_lineBrush.Freeze();
			parent.Children.Add(this);
			SetLeft(this, 0.0);

			_editorWindow.SuppressToolTips();

			// Each of these subscriptions is matched by an UnsubscribeFrom call in CloseOverlay.
			EventRouter.SubscribeTo<RdiScopeFrameCountsUpdatedEvent>(scopeFrameCountsUpdated);
			EventRouter.SubscribeTo<RdiFrameSelectedByUserEvent>(rdiFrameSelectedByUser);
			EventRouter.SubscribeTo<RdiDataPointFilterAddedEvent>(rdiDataPointFilterAdded);
			EventRouter.SubscribeTo<DteProjectItemUpdatedEvent>(projectItemUpdated);
			EventRouter.SubscribeTo<RdiTestStatusUpdatedEvent>(testStatusUpdated);

			Reset(startLineIndex, endLineIndex);
		}

		/// <summary>
		/// Rebuilds every element for the same line range so that all markers pick up the colour
		/// for the test's new status.
		/// </summary>
		private void testStatusUpdated(RdiTestStatusUpdatedEvent e)
		{
			_renderingSystem.BeginUpdate();

			try
			{
				// Reset empties the caches and children, so the AssignFrame call below recreates
				// every element instead of updating existing ones.
				Reset(StartLineIndex, EndLineIndex);

				PresentableFrame.SetActiveMarkerColor(e.Test);
				AssignFrame(PresentableFrame, PresentableFrame.DataPointFilters);
			}
			finally
			{
				// EndUpdate sits in finally so the update bracket is closed even if rebuilding
				// throws.
				_renderingSystem.EndUpdate();
			}
		}

		/// <summary>
		/// Only edits to this overlay's document are handled. Without a line map from the previous
		/// content there is nothing to remap, so the event is ignored.
		/// </summary>
		private void projectItemUpdated(DteProjectItemUpdatedEvent e)
		{
			if (e.ProjectItemFilePath != DocumentFilePath)
				return;

			if (e.LineMapFromPreviousContent == null)
				return;

			_renderingSystem.BeginUpdate();

			try
			{
				// Markers are remapped using their old indexes before the overlay's own range is
				// moved.
				mapChanges(e.LineMapFromPreviousContent.LineMap, e.NewContent);

				StartLineIndex = e.LineMapFromPreviousContent.LineMap.GetUpdatedLineForLine(StartLineIndex);
				EndLineIndex = e.LineMapFromPreviousContent.LineMap.GetUpdatedLineForLine(EndLineIndex);

				// A negative updated index for either end of the range closes the overlay.
				if (StartLineIndex < 0 || EndLineIndex < 0)
					CloseOverlay();

				AlignWithVisualLayout(false);
			}
			finally
			{
				_renderingSystem.EndUpdate();
			}
		}

		/// <summary>
		/// Clears only the element caches, the description panel and the children.
		/// PresentableFrame, ActiveFilters and WarningMessagePopup, which lives on the parent
		/// canvas, are left as they are.
		/// </summary>
		public void Reset(int startLineIndex, int endLineIndex)
		{
			_dataPointMarkersById.Clear();
			_controlFlowMarkersById.Clear();
			_controlFlowConnectionsByPath.Clear();
			_navigationButtonsById.Clear();
			_frameControlsById.Clear();

			_descriptionPanel = null;
			_selectedScopeFrames.Clear();
			Children.Clear();
			InvalidateVisual();

			StartLineIndex = startLineIndex;
			EndLineIndex = endLineIndex;
		}

		/// <summary>
		/// Safe to call more than once because of the _isClosed flag. The final publish reads
		/// PresentableFrame.RequestId, so a frame must have been assigned before this runs.
		/// </summary>
		public void CloseOverlay()
		{
			if (_isClosed)
				return;

			_isClosed = true;

			// The warning popup was added to the parent canvas rather than to this overlay, so it
			// has to be removed from the parent as well.
			if (Parent != null)
			{
				((Canvas)Parent).Children.Remove(WarningMessagePopup);
				((Canvas)Parent).Children.Remove(this);
			}

			// The close callback runs before the event subscriptions are dropped.
			_onClose();
			_editorWindow.RestoreToolTips();

			EventRouter.UnsubscribeFrom<RdiScopeFrameCountsUpdatedEvent>(scopeFrameCountsUpdated, null);
			EventRouter.UnsubscribeFrom<RdiDataPointFilterAddedEvent>(rdiDataPointFilterAdded, null);
			EventRouter.UnsubscribeFrom<RdiFrameSelectedByUserEvent>(rdiFrameSelectedByUser, null);
			EventRouter.UnsubscribeFrom<DteProjectItemUpdatedEvent>(projectItemUpdated, null);
			EventRouter.UnsubscribeFrom<RdiTestStatusUpdatedEvent>(testStatusUpdated, null);
			EventRouter.Publish(new RdiOverlayClosedEvent(PresentableFrame.RequestId, DocumentFilePath));
		}

		public PresentableRdiScopeFrame PresentableFrame { get; set; }
		public FilePath DocumentFilePath { get; set; }
		public RdiMessageLabel WarningMessagePopup { get; set; }

		/// <summary>
		/// Its result is truncated to whole pixels and sent with each frame request.
		/// </summary>
		public Point GetOverlayPositionOnScreen()
		{
			return _renderingSystem.GetLocationOnScreen(this);
		}

		public int StartLineIndex { get; private set; }
		public int EndLineIndex { get; private set; }

		public void AlignWithVisualLayout(bool isInitialShow)
		{
			// With an empty viewport there is no line to measure.
			if (_editorWindow.ViewportLineCount == 0)
			{
				Visibility = Visibility.Hidden;
				return;
			}

			int startLineViewportIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(StartLineIndex);
			int endLineViewportIndex = _editorWindow.ConvertDocumentLineIndexToViewportLineIndex(EndLineIndex);

			// A negative start index means the start line is not visible. It is clamped to the
			// first viewport line only when the range begins above the viewport.
			if (startLineViewportIndex < 0 && _editorWindow.ConvertViewportLineIndexToDocumentLineIndex(0) > StartLineIndex)
				startLineViewportIndex = 0;

			// Likewise, the end is clamped to the last viewport line only when the range ends
			// below the viewport.
			if (endLineViewportIndex < 0)
			{
				int lastLineViewportIndex = _editorWindow.ViewportLineCount - 1;
				int lastLineDocumentIndex = _editorWindow.ConvertViewportLineIndexToDocumentLineIndex(lastLineViewportIndex);

				if (EndLineIndex > lastLineDocumentIndex)
					endLineViewportIndex = lastLineViewportIndex;
			}

			// Any index still negative, or a start past the last viewport line, means the range is
			// wholly above or below the view.
			if (startLineViewportIndex < 0 || startLineViewportIndex >= _editorWindow.ViewportLineCount || endLineViewportIndex < 0)
			{
				Visibility = Visibility.Hidden;
				return;
			}

			int clampedStartViewportLine = Math.Max(0, startLineViewportIndex);
			int clampedEndViewportLine = Math.Min(_editorWindow.ViewportLineCount - 1, endLineViewportIndex);

			double top = _editorWindow.GetLineTopY(clampedStartViewportLine);
			double bottom = _editorWindow.GetLineBottomY(clampedEndViewportLine);

			if (!_editorWindow.IsValidViewportPosition(top) || !_editorWindow.IsValidViewportPosition(bottom))
			{
				Visibility = Visibility.Hidden;
				return;
			}

			double height = bottom - top;

			// Subtracting ViewportTop turns the editor's Y coordinate into a position on the
			// parent canvas.
			Reposition(top - _editorWindow.ViewportTop, height, isInitialShow);

			Visibility = Visibility.Visible;

			// A popup is flagged offscreen when any part of it leaves the viewport. Example:
			// overlay top 100, popup top 250, popup height 80, viewport height 400; 350+80=430 is
			// greater than 400, so the popup is flagged offscreen.
			foreach (var child in Children.OfType<IRdiOverlayPopup>())
			{
				UIElement element = (UIElement) child;
				double elementTop = GetTop(element) + GetTop(this);

				if (elementTop < 0 || elementTop + element.RenderSize.Height > _editorWindow.ViewportHeight)
					child.SetOffscreenState(true);
				else
					child.SetOffscreenState(false);
			}
		}

		/// <summary>
		/// Elements are placed only once a frame has been assigned. Before that, only the canvas is
		/// sized.
		/// </summary>
		public void Reposition(double top, double height, bool isInitialShow)
		{
			Width = _editorWindow.ViewportWidth;
			Height = height;

			SetTop(this, top);

			if (PresentableFrame != null)
				placeVisualElementsForTopLevelFrame(isInitialShow);
		}

		/// <summary>
		/// Requires that the top frame's scope controls already exist, because the dictionary
		/// indexer is used rather than TryGet.
		/// </summary>
		private void scopeFrameCountsUpdated(RdiScopeFrameCountsUpdatedEvent e)
		{
			PresentableFrame.TotalFilteredFlatFrameCountForScope = e.TotalFrameCount;
			PresentableFrame.FilteredFlatScopeFrameIndex = e.NewSelectedFrameIndex;

			_frameControlsById[PresentableFrame.TopFrame.Scope.DurableId].SetPosition((int) e.NewSelectedFrameIndex, (int) e.TotalFrameCount);
		}

		/// <summary>
		/// Keeps at most one filter per data point by replacing any earlier filter on the same
		/// point. The request then asks for frame 0, since the filter changes the set of matching
		/// frames.
		/// </summary>
		private void rdiDataPointFilterAdded(RdiDataPointFilterAddedEvent e)
		{
			if (e.RequestId != PresentableFrame.RequestId)
				return;

			ActiveFilters.RemoveAll(f => f.DataPoint == e.Filter.DataPoint);
			ActiveFilters.Add(e.Filter);
			requestTopLevelScope(0);
		}

		/// <summary>
		/// Re-requests the top frame's unfiltered index so that the view stays on the same
		/// execution once the filters are gone.
		/// </summary>
		public void ResetFilters()
		{
			ActiveFilters.Clear();
			requestTopLevelScope(PresentableFrame.TopFrame.UnfilteredScopeFrameIndex);
		}

		public void RemoveFilterForDataPoint(RdiDataPointDurableId dataPointId)
		{
			ActiveFilters.RemoveAll(f => f.DataPoint == dataPointId);
			requestTopLevelScope(PresentableFrame.TopFrame.UnfilteredScopeFrameIndex);
		}

		/// <summary>
		/// Returns a lazy sequence, so each enumeration reflects the dictionaries as they are at
		/// that moment. Connections come last.
		/// </summary>
		private IEnumerable<IRdiRenderableElement> GetAllRenderablesInOverlay()
		{
			IEnumerable<IRdiRenderableElement> allElements =
				_dataPointMarkersById.Values.Cast<IRdiRenderableElement>()
					.Concat(_frameControlsById.Values)
					.Concat(_controlFlowMarkersById.Values)
					.Concat(_navigationButtonsById.Values)
					.Concat(_controlFlowConnectionsByPath.Values);

			if (_descriptionPanel != null)
				allElements = allElements.Concat(new[] { _descriptionPanel });
			return allElements;
		}

		private void mapChanges(DocumentLineMap lineMap, UpdatedEditorContent newContent)
		{
			// WindowContent is swapped before the column map index is built, so that columns can
			// be mapped between the old and the new content.
			UpdatedEditorContent oldContent = _renderingSystem.WindowContent;

			_renderingSystem.WindowContent = newContent;
			var columnMapIndex = new LineColumnMapIndex(lineMap, newContent, oldContent);
			PresentableFrame.MapLineIndexes(lineMap, columnMapIndex);

			// Elements are processed one line at a time so that each line's column map is fetched
			// once. Connections are excluded here and remapped in the loop below.
			foreach (var group in GetAllRenderablesInOverlay()
				.Where(r => !(r is RdiControlFlowConnection))
				.GroupBy(r => r.LineIndex)
				.OrderBy(l => l.Key))
			{
				mapRenderables(lineMap, group.Key, group, columnMapIndex);
			}

			// A single reused array lets each connection be mapped against the column map of its
			// own line without allocating an array per connection.
			var oneElementArray = new IRdiRenderableElement[1];

			foreach (var line in _controlFlowConnectionsByPath.Values)
			{
				oneElementArray[0] = line;
				mapRenderables(lineMap, line.LineIndex, oneElementArray, columnMapIndex);
			}
		}

		/// <summary>
		/// Fetches the line's column map once, then remaps every element on that line and realigns
		/// it with the viewport.
		/// </summary>
		private void mapRenderables(DocumentLineMap lineMap, int lineIndex, IEnumerable<IRdiRenderableElement> renderables, LineColumnMapIndex columnMapIndex)
		{
			DocumentLineColumnMap columnMap = columnMapIndex.GetColumnMapForLine(lineIndex);

			foreach (var markerInGroup in renderables)
			{
				markerInGroup.MapIndexes(lineMap, columnMap);
				_renderingSystem.AlignRenderableElementWithViewport(markerInGroup);
			}
		}

		public void AlignAllRenderableElementsWithViewport()
		{
			foreach (var e in GetAllRenderablesInOverlay())
				_renderingSystem.AlignRenderableElementWithViewport(e);
		}

		/// <summary>
		/// Ignores the event when no frame is assigned, when it concerns another document, or when
		/// the scope has no controls here. FrameNumber is 1-based, so FrameNumber 3 selects index
		/// 2. Top-level frames are fetched through a request, while sub-level frames are switched
		/// among the siblings already held.
		/// </summary>
		private void rdiFrameSelectedByUser(RdiFrameSelectedByUserEvent e)
		{
			if (PresentableFrame == null)
				return;

			if (PresentableFrame.SelectedLine.DocumentFilePath != e.DocumentFilePath)
				return;

			RdiFrameControls retrievedControl = _frameControlsById.TryGet(e.ScopeId);

			if (retrievedControl == null)
				return;

			if (retrievedControl.IsTopLevelScope)
				requestTopLevelScope((uint) (e.FrameNumber - 1));
			else
				changeSubLevelScope(retrievedControl.SiblingFrames, e.FrameNumber - 1, retrievedControl.CurrentIndex);
		}

		/// <summary>
		/// With more than one test under aggregation, an aggregation request is published.
		/// Otherwise a request is published for the single test, which reads Test.Value. Each
		/// request carries a new Guid and a snapshot of the filters.
		/// </summary>
		private void requestTopLevelScope(uint frameIndex)
		{
			Point screenLocation = GetOverlayPositionOnScreen();

			if (PresentableFrame.TestsUnderAggregation.Length > 1)
			{
				EventRouter.Publish(
					new RdiScopeFrameAggregationRequestedEvent(
						PresentableFrame.TestsUnderAggregation,
						PresentableFrame.SelectedLine,
						frameIndex,
						ActiveFilters.ToArray(),
						new System.Drawing.Point((int) screenLocation.X, (int) screenLocation.Y),
						Guid.NewGuid(),
						PresentableFrame.TopFrame.Scope.DurableId,
						true));
			}
			else
			{
				EventRouter.Publish(
					new RdiScopeFrameRequestedEvent(
						new UiScopeFrameIdentifier(PresentableFrame.SelectedLine, frameIndex, PresentableFrame.Test.Value.TestName),
						ActiveFilters.ToArray(),
						new System.Drawing.Point((int) screenLocation.X, (int) screenLocation.Y),
						Guid.NewGuid(),
						PresentableFrame.NavigationOriginFrame,
						PresentableFrame.TopFrame.Scope.DurableId,
						new RdiScopeFrameIdentifier(),
						true));
			}
		}

		/// <summary>
		/// The previous frame's elements are hidden, not removed, so switching back reuses them.
		/// All connections are then dropped and relinked from the top frame, so paths belonging to
		/// the old frame disappear. Both indexes must be valid positions in frames.
		/// </summary>
		private void changeSubLevelScope(IList<RdiScopeFrame> frames, int newFrameIndex, int oldFrameIndex)
		{
			RdiScopeFrame previousFrame = frames[oldFrameIndex];

			hideVisualElementsForFrame(previousFrame);
			_selectedScopeFrames.Remove(previousFrame);

			RdiScopeFrame frame = frames[newFrameIndex];

			// Passing false for isInitialShow makes the new frame's sub-frames prefer the
			// retained-state selection.
			placeVisualElementsForFrameSet(frame, frames, newFrameIndex, frames.Count, false);
			removeControlFlowConnections();
			linkControlFlowLineMarkers(PresentableFrame.TopFrame);
		}

		public void NavigateToScopeFrame(RdiScopeFrameIdentifier frameId)
		{
			// The request is published after closing the overlay. PresentableFrame remains
			// readable because CloseOverlay does not clear it.
			CloseOverlay();
			EventRouter.Publish(new NavigateToRdiScopeFrameRequestedEvent(frameId, PresentableFrame.Test.Value.TestName, Guid.NewGuid(), PresentableFrame.TopFrame.FrameId));
		}

		/// <summary>
		/// Recursively hides the frame's controls, markers, navigation buttons and control-flow
		/// origin markers. Elements without a cache entry are skipped through the null-conditional
		/// calls.
		/// </summary>
		private void hideVisualElementsForFrame(RdiScopeFrame frame)
		{
			_frameControlsById.TryGet(frame.Scope.DurableId)?.Hide();

			foreach (RdiDataPointValue value in frame.DataValues)
			{
				if (value.DataPoint.Reference.Type == RdiDataReferenceType.ForwardNavigation)
					_navigationButtonsById.TryGet(value.DataPoint.DurableId)?.Hide();
				else
					_dataPointMarkersById.TryGet(value.DataPoint.DurableId)?.Hide();
			}

			foreach (var path in frame.ControlFlowPaths)
			{
				if (_controlFlowMarkersById.TryGetValue(path.Origin, out RdiControlFlowMarker marker))
					marker.Hide();
			}

			foreach (RdiScopeFrame subFrame in frame.SubFrames)
				hideVisualElementsForFrame(subFrame);
		}

		/// <summary>
		/// The order matters. Retained state is arranged for this frame id, and marker colours are
		/// set, before AlignWithVisualLayout(true) creates the elements. Retained popups are
		/// reopened last, once their markers can exist. If the layout hides the overlay, no markers
		/// are created and no popup is reopened.
		/// </summary>
		public void AssignFrame(PresentableRdiScopeFrame presentableFrame, RdiDataPointFilter[] filters)
		{
			PresentableFrame = presentableFrame;
			_renderingSystem.ArrangeRetainedState(presentableFrame.TopFrame.FrameId);
			_renderingSystem.SetMarkerColors(presentableFrame.ActiveMarkerColor);
			ActiveFilters = filters.ToList();

			AlignWithVisualLayout(true);

			rebuildRetainedStatePopups();
		}

		private void placeVisualElementsForTopLevelFrame(bool isInitialShow)
		{
			// BeginInit/EndInit and the rendering system's update bracket batch the many child
			// additions. Both are closed in finally.
			BeginInit();
			_renderingSystem.BeginUpdate();

			try
			{
				// For aggregated tests, a description panel is created once, on the line above the
				// overlay's start line, and realigned on every placement.
				if (PresentableFrame.TestsUnderAggregation.Length > 1)
				{
					if (_descriptionPanel == null)
					{
						_descriptionPanel = new RdiDescriptionPanel(_renderingSystem, StartLineIndex - 1, PresentableFrame.Test.Value);
						Children.Add(_descriptionPanel);
					}

					_renderingSystem.AlignRenderableElementWithViewport(_descriptionPanel);
				}

				// The top frame has no sibling list. Its position and count come from the filtered
				// flat indexes supplied by the frame counts.
				placeVisualElementsForFrameSet(PresentableFrame.TopFrame, null, (int) PresentableFrame.FilteredFlatScopeFrameIndex, (int) PresentableFrame.TotalFilteredFlatFrameCountForScope, isInitialShow);
				linkControlFlowLineMarkers(PresentableFrame.TopFrame);
			}
			finally
			{
				EndInit();
				_renderingSystem.EndUpdate();
			}
		}

		/// <summary>
		/// Registers the frame as selected and finds its scope's start line: the overlay start for
		/// the top frame, otherwise the frame's lookup entry. Controls are created once per scope
		/// through the factory, then updated with sibling status, position and warning. After that
		/// the frame's markers are created, and its sub-frames are placed recursively.
		/// </summary>
		private void placeVisualElementsForFrameSet(RdiScopeFrame selectedFrame, IList<RdiScopeFrame> frameSiblings, int selectedFramePosition, int totalFrameCountForScope, bool isInitialShow)
		{
			_selectedScopeFrames.Add(selectedFrame);

			bool isTopLevelFrame = selectedFrame == PresentableFrame.TopFrame;
			int scopeStartLineIndex = isTopLevelFrame ? StartLineIndex : PresentableFrame.ScopeStartLineIndexesByScopeDurableId[selectedFrame.Scope.DurableId];

			RdiFrameControls controlsForFrame = _frameControlsById.TryGet(selectedFrame.Scope.DurableId);

			if (controlsForFrame == null)
			{
				// The warning label goes one line below the top scope's start line.
				if (isTopLevelFrame)
					ensureWarningMessageLabelExists(scopeStartLineIndex + 1);

				controlsForFrame = ServiceLocator.Get<IRdiElementFactory>().CreateRdiScopeControls(selectedFrame, isTopLevelFrame, scopeStartLineIndex, _renderingSystem, this);
				_frameControlsById[selectedFrame.Scope.DurableId] = controlsForFrame;
				Children.Add(controlsForFrame);
			}

			controlsForFrame.SetSiblingStatus(totalFrameCountForScope, frameSiblings);
			controlsForFrame.SetPosition(selectedFramePosition);
			controlsForFrame.WarningMessage = selectedFrame.WarningMessage;
			_renderingSystem.AlignRenderableElementWithViewport(controlsForFrame);

			createMarkersForDataPoints(selectedFrame);
			createMarkersForControlFlowLines(selectedFrame);

			if (selectedFrame.SubFrames.Count > 0)
				placeVisualElementsForSubframes(selectedFrame, isInitialShow);
		}

		/// <summary>
		/// Forward-navigation values become navigation buttons. All other values become data-point
		/// markers.
		/// </summary>
		private void createMarkersForDataPoints(RdiScopeFrame selectedFrame)
		{
			foreach (RdiDataPointValue dataValue in selectedFrame.DataValues)
			{
				if (dataValue.DataPoint.Reference.Type == RdiDataReferenceType.ForwardNavigation)
					ensureForwardNavigationButtonExists(selectedFrame, dataValue);
				else
					ensureDataPointMarkerExists(dataValue);
			}
		}

		private void createMarkersForControlFlowLines(RdiScopeFrame selectedFrame)
		{
			foreach (var path in selectedFrame.ControlFlowPaths)
			{
				// When the origin has no entry, TryGetValue leaves details at its default value,
				// and the marker is still ensured.
				selectedFrame.ControlFlowLineDetails.TryGetValue(path.Origin, out RdiControlFlowLineDetails details);
				ensureControlFlowMarkerExists(selectedFrame, path.Origin, details);
			}
		}

		private void removeControlFlowConnections()
		{
			foreach (var line in _controlFlowConnectionsByPath.Values)
				Children.Remove(line);

			_controlFlowConnectionsByPath.Clear();
		}

		/// <summary>
		/// The first pass creates a connection for each path that has both endpoints and no
		/// connection yet, using the async colour and pause time when the origin has an async
		/// pause. The second pass links each connection to its markers when both markers exist,
		/// then aligns it whether or not they were linked. The recursion reaches only sub-frames
		/// that are in the selected set.
		/// </summary>
		private void linkControlFlowLineMarkers(RdiScopeFrame selectedFrame)
		{
			if (!_selectedScopeFrames.Contains(selectedFrame))
				return;

			foreach (var path in selectedFrame.ControlFlowPaths)
			{
				if (_controlFlowConnectionsByPath.TryGet(path) == null && path.Origin != RdiControlFlowLineDurableId.Empty && path.Destination != RdiControlFlowLineDurableId.Empty)
				{
					RdiControlFlowConnection connection;

					if (selectedFrame.AsyncPauseTimesByControlFlowOrigin.TryGetValue(path.Origin, out uint pauseTimeMicroseconds))
						connection = new RdiControlFlowConnection(_renderingSystem, _renderingSystem.AsyncTransitionColor, pauseTimeMicroseconds);
					else
						connection = new RdiControlFlowConnection(_renderingSystem, _renderingSystem.ActiveMarkerColor, null);

					_controlFlowConnectionsByPath[path] = connection;
					Children.Add(connection);
				}
			}

			foreach (var path in selectedFrame.ControlFlowPaths)
			{
				RdiControlFlowConnection connection = _controlFlowConnectionsByPath.TryGet(path);

				if (connection != null)
				{
					RdiControlFlowMarker originMarker = _controlFlowMarkersById.TryGet(path.Origin);
					RdiControlFlowMarker destinationMarker = _controlFlowMarkersById.TryGet(path.Destination);

					if (originMarker != null && destinationMarker != null)
						connection.LinkMarkers(originMarker, destinationMarker, _editorWindow.ViewportHeight);

					connection.AlignWithViewport();
				}
			}

			foreach (RdiScopeFrame subFrame in selectedFrame.SubFrames)
				linkControlFlowLineMarkers(subFrame);
		}

		/// <summary>
		/// Returns early when the line has no document index, or when a new marker has no usable X
		/// position (negative). A marker placed at an estimated X is moved to the exact position
		/// once one becomes available.
		/// </summary>
		private void ensureControlFlowMarkerExists(RdiScopeFrame selectedFrame, RdiControlFlowLineDurableId controlFlowLineId, RdiControlFlowLineDetails details)
		{
			if (!PresentableFrame.LineIndexesByControlFlowLine.TryGetValue(controlFlowLineId, out int documentLineIndex))
				return;

			RdiControlFlowMarker marker = _controlFlowMarkersById.TryGet(controlFlowLineId);

			if (marker == null)
			{
				double x = _renderingSystem.GetBestControlFlowMarkerXPosition(documentLineIndex, out bool isEstimate);

				if (x < 0)
					return;

				marker = new RdiControlFlowMarker(_renderingSystem, controlFlowLineId, documentLineIndex, x, isEstimate);

				_controlFlowMarkersById[controlFlowLineId] = marker;
				Children.Add(marker);

				marker.Visibility = Visibility.Visible;
			}
			else if (marker.LeftPositionIsEstimate)
			{
				double x = _renderingSystem.GetBestControlFlowMarkerXPosition(documentLineIndex, out bool isEstimate);

				if (x >= 0 && !isEstimate)
				{
					marker.Left = x;
					marker.LeftPositionIsEstimate = false;
				}
			}

			// dataPointValues is a lazy query. It is enumerated in the loop below and again
			// wherever SetVisibleDetails reads it.
			IList<RdiDataPointDurableId> dataPointIdsByLine = PresentableFrame.DataPointsByLineIndex.Get(documentLineIndex);

			IEnumerable<RdiDataPointValue> dataPointValues =
				from v in selectedFrame.DataValues
				where dataPointIdsByLine.Contains(v.DataPoint.DurableId)
				select v;

			// Unless the setting includes located points, only dislocated values are considered.
			// The variable value is shown when a considered forward navigation targets the
			// navigation origin frame, which stops the loop, or when an active filter is set on a
			// considered data point.
			bool includeLocatedPoints = ServiceLocator.Get<ClientSettings>().RdiIncludeLocatedValuesInControlFlowPopups.Get();
			bool includeVariableValue = false;

			foreach (var value in dataPointValues)
			{
				if (!includeLocatedPoints && !PresentableFrame.DataPointIsDislocated(value))
					continue;

				if (value.DataPoint.Reference.Type == RdiDataReferenceType.ForwardNavigation)
				{
					RdiScopeFrameIdentifier target = selectedFrame.GetMethodCallTarget(value.DataPoint.DurableId);

					if (target != RdiScopeFrameIdentifier.Empty && target == PresentableFrame.NavigationOriginFrame)
					{
						includeVariableValue = true;
						break;
					}
				}

				if (!includeVariableValue)
				{
					foreach (RdiDataPointFilter filter in ActiveFilters)
					{
						if (filter.DataPoint == value.DataPoint.DurableId)
						{
							includeVariableValue = true;
							break;
						}
					}
				}
			}

			marker.SetVisibleDetails(details, selectedFrame, dataPointValues, includeVariableValue);
			_renderingSystem.AlignRenderableElementWithViewport(marker);
		}

		/// <summary>
		/// The popup is aligned before it is added as a child.
		/// </summary>
		public void AddControlFlowMarkerLabel(RdiControlFlowPopup controlFlowPopup)
		{
			_renderingSystem.AlignRenderableElementWithViewport(controlFlowPopup);
			Children.Add(controlFlowPopup);
		}

		public void RemoveControlFlowMarkerLabel(RdiControlFlowPopup label)
		{
			Children.Remove(label);
		}

		/// <summary>
		/// The label is created once, hidden, on the parent canvas, so Reset does not remove it. It
		/// is realigned on every call.
		/// </summary>
		private void ensureWarningMessageLabelExists(int lineIndex)
		{
			if (WarningMessagePopup == null)
			{
				WarningMessagePopup = new RdiMessageLabel(_renderingSystem, lineIndex, 20, this);
				WarningMessagePopup.Visibility = Visibility.Hidden;
				((Canvas) Parent).Children.Add(WarningMessagePopup);
			}

			WarningMessagePopup.Align();
		}

		/// <summary>
		/// SelectedRelativeSubFramePosition indexes all of the parent's sub-frames, not one scope
		/// group. A frame from another group is not found by IndexOf in
		/// placeVisualElementsForSubframes, and the first frame is used instead.
		/// </summary>
		private RdiScopeFrame tryChooseSubFrameUsingSelectionFromBackend(RdiScopeFrame parentFrame)
		{
			if (parentFrame.SelectedRelativeSubFramePosition.HasValue)
				return parentFrame.SubFrames[(int) parentFrame.SelectedRelativeSubFramePosition.Value];

			return null;
		}

		/// <summary>
		/// A retained index past the end of the group falls back to the last frame. For example, a
		/// stored index of 5 with 3 frames returns frames[2].
		/// </summary>
		private RdiScopeFrame tryChooseSubFrameUsingSelectionFromRetainedState(IGrouping<RdiScopeDurableId, RdiScopeFrame> subFramesByScope)
		{
			if (_renderingSystem.RetainedState.SelectedFrameIndexByScope.TryGetValue(subFramesByScope.Key, out uint selectedFrameIndex))
			{
				RdiScopeFrame[] frames = subFramesByScope.ToArray();

				if (selectedFrameIndex < frames.Length)
					return frames[selectedFrameIndex];

				return frames.Last();
			}

			return null;
		}

		/// <summary>
		/// Places one selected frame for each scope among the sub-frames, with the whole group
		/// passed as its siblings. On the initial show the backend's choice wins. Afterwards the
		/// user's retained choice wins, and the other source is the fallback.
		/// </summary>
		private void placeVisualElementsForSubframes(RdiScopeFrame parentFrame, bool isInitialShow)
		{
			foreach (var subFramesByScope in parentFrame.SubFrames.GroupBy(f => f.Scope.DurableId))
			{
				RdiScopeFrame selectedSubFrame = null;

				if (isInitialShow)
					selectedSubFrame = tryChooseSubFrameUsingSelectionFromBackend(parentFrame) ?? tryChooseSubFrameUsingSelectionFromRetainedState(subFramesByScope);
				else
					selectedSubFrame = tryChooseSubFrameUsingSelectionFromRetainedState(subFramesByScope) ?? tryChooseSubFrameUsingSelectionFromBackend(parentFrame);

				List<RdiScopeFrame> framesUnderGroup = subFramesByScope.ToList();
				int indexOfSelectedFrameInTheGroup = framesUnderGroup.IndexOf(selectedSubFrame);

				// No choice, or a choice outside this group, selects the group's first frame.
				if (indexOfSelectedFrameInTheGroup < 0)
					indexOfSelectedFrameInTheGroup = 0;

				placeVisualElementsForFrameSet(framesUnderGroup[indexOfSelectedFrameInTheGroup], framesUnderGroup, indexOfSelectedFrameInTheGroup, framesUnderGroup.Count, isInitialShow);
			}
		}

		private RdiDataPointLocation getDataPointLocation(RdiDataPointDurableId dataPointDurableId)
		{
			// A missing location is returned as null, and callers skip the marker.
			RdiDataPointLocation location = PresentableFrame.MarkerLocationByDataPoint.TryGet(dataPointDurableId);

			if (location == null)
				return null;

			return location;
		}

		/// <summary>
		/// A new marker is created only for a located, non-dislocated data point whose middle
		/// column has an on-screen X position. It starts with any active filter on that point. An
		/// existing marker just receives the new value.
		/// </summary>
		private void ensureDataPointMarkerExists(RdiDataPointValue dataValue)
		{
			RdiDataPointDurableId dataPointId = dataValue.DataPoint.DurableId;

			RdiDataPointMarker marker = _dataPointMarkersById.TryGet(dataPointId);

			if (marker == null)
			{
				RdiDataPointLocation location = getDataPointLocation(dataPointId);

				if (location == null)
					return;

				if (location.IsDislocated)
					return;

				double xPosition = _renderingSystem.GetXPositionOfTextCharacter(location.LineIndex, location.ColumnIndexMiddle);

				if (xPosition < 0)
					return;

				marker = new RdiDataPointMarker(_renderingSystem, location, xPosition, location.ColumnIndexMiddle, dataValue.DataPoint, ActiveFilters.FirstOrDefault(f => f.DataPoint == dataPointId));

				_dataPointMarkersById[dataPointId] = marker;
				Children.Add(marker);

				marker.Visibility = Visibility.Visible;
			}

			marker.SetVisibleDetails(dataValue);
			_renderingSystem.AlignRenderableElementWithViewport(marker);
		}

		/// <summary>
		/// A button is skipped when there is neither a call target nor an error. It spans from one
		/// column past the middle to one past the end, with a minimum width of one character.
		/// Example: middle 10 and end 12 give X positions at columns 11 and 13. A 5-pixel span with
		/// a 7-pixel character width is widened to 7.
		/// </summary>
		private void ensureForwardNavigationButtonExists(RdiScopeFrame frame, RdiDataPointValue dataValue)
		{
			RdiScopeFrameIdentifier target = frame.GetMethodCallTarget(dataValue.DataPoint.DurableId);

			if (target == RdiScopeFrameIdentifier.Empty && dataValue.ErrorMessage == null)
				return;

			RdiForwardNavigationButton button = _navigationButtonsById.TryGet(dataValue.DataPoint.DurableId);

			if (button == null)
			{
				RdiDataPointLocation location = PresentableFrame.MarkerLocationByDataPoint.TryGet(dataValue.DataPoint.DurableId);

				if (location == null || location.IsDislocated)
					return;

				double left = _renderingSystem.GetXPositionOfTextCharacter(location.LineIndex, location.ColumnIndexMiddle + 1);
				double right = _renderingSystem.GetXPositionOfTextCharacter(location.LineIndex, location.ColumnIndexEnd + 1);

				if (left < 0 || right < 0)
					return;

				if (right - left < _editorWindow.CharWidth)
					right = left + _editorWindow.CharWidth;

				button = new RdiForwardNavigationButton(_renderingSystem, location.LineIndex, location.ColumnIndexMiddle, left, right - left);

				_navigationButtonsById[dataValue.DataPoint.DurableId] = button;
				Children.Add(button);
			}

			// The highlight colour is used only when the target is the non-empty navigation origin
			// frame.
			button.SetCallTargetFrame(target, target == PresentableFrame.NavigationOriginFrame && PresentableFrame.NavigationOriginFrame != RdiScopeFrameIdentifier.Empty ? _renderingSystem.HighlightColor : _renderingSystem.ActiveMarkerColor, dataValue.ErrorMessage);
			_renderingSystem.AlignRenderableElementWithViewport(button);
		}

		/// <summary>
		/// Reopens each retained popup whose marker exists in this placement and reapplies its
		/// saved state. Retained entries without a marker are skipped.
		/// </summary>
		private void rebuildRetainedStatePopups()
		{
			foreach (RdiControlFlowPopupRetainedState retainedState in _renderingSystem.RetainedState.ControlFlowPopupRetainedState)
			{
				RdiControlFlowMarker marker = _controlFlowMarkersById.TryGet(retainedState.Id);

				if (marker != null)
				{
					marker.SetPopupVisibility(true);
					marker.AttachedPopup?.ApplyRetainedState(retainedState);
				}
			}

			foreach (RdiDataPointValuePopupRetainedState retainedState in _renderingSystem.RetainedState.DataPointValuePopupRetainedState)
			{
				RdiDataPointMarker marker = _dataPointMarkersById.TryGet(retainedState.Id);

				if (marker != null)
				{
					marker.SetPopupVisibility(true);
					marker.AttachedPopup?.ApplyRetainedState(retainedState);
				}
			}
		}
	}
}
