/*
 * A WPF editor window that adds a narrow coverage margin column beside the text view, draws one
 * marker proxy per formatted line, and overlays floating labels for runtime data frames.
 * Initialise resolves the WPF text view, hooks layout changes, inserts the margin after removing
 * any existing one, starts a short series of timed position checks, and subscribes to color and
 * frame events. Layout changes, text edits, color changes, timer checks and UpdateMarkers calls
 * all lead to ProcessAllMarkers, which clears the margin and re-adds proxies. Stored viewport
 * values let layout events skip redundant redraws. OnClose unsubscribes and detaches the zoom
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.TextManager.Interop;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.Shared.WpfUI;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn.WpfUI
{
	public class WpfEditorWindow : EditorWindow
	{
        /// <summary>
        /// Each check whose counter is below this value schedules another, so counts 0 through 8
        /// give eight reschedules after the first check before the counter returns to 0.
        /// </summary>
        private const int MaxPositionChecks = 8;

        private IWpfTextView _wpfTextView;
        /// <summary>
        /// Set at the end of every Initialise call, so a repeat call adds no second handler,
        /// margin, timer chain or subscription.
        /// </summary>
        private bool _wpfTextViewSubscriptionsMade;
        private WpfEditorGridMarginManager _marginManager;
        private ColumnDefinition _marginColumnDefinition;
	    /// <summary>
	    /// Viewport top and bottom, formatted line count and formatted span end, stored after each
	    /// marker pass; UpdateViewportMarkers compares against them to skip redraws.
	    /// </summary>
	    private double _prevViewportTop;
	    private double _prevViewportBottom;
	    /// <summary>
	    /// Bottom of the last formatted line seen by the timer check; a change triggers a marker
	    /// redraw.
	    /// </summary>
	    private double _prevViewportLastLinePosition;
        private int _prevCountOfLines;
        private int _prevEndCharacter;
        private int _positionCheckCount;
        /// <summary>
        /// The zoom grid and the exact handler delegate are kept so OnClose can remove that handler
        /// from that grid.
        /// </summary>
        private Grid _mediaZoomControl;
        private EventHandler _zoomChangedHandler;

        public override void Initialise(VSWindowFrame frame, bool systemIsEnabled)
		{
			base.Initialise(frame, systemIsEnabled);
			// Margin, handlers and subscriptions are set up only when the base initialisation left
			// a text view.
			if (TextView != null)
			{
			    // Maps the text view to its WPF counterpart, which supplies layout events,
			    // formatted lines and the visual tree used below.
			    _wpfTextView = (IWpfTextView)ServiceLocator.Get<IVsPackageServiceProvider>().GetWpfTextView(TextView);

			    if (!_wpfTextViewSubscriptionsMade)
			    {
			        _wpfTextView.LayoutChanged += TextView_LayoutChanged;
			        AddCoverageMarginIfNotExists();

                    ScheduleNextPositionCheck();
                    EventRouter.SubscribeTo<UIColorsChangedEvent>(ColorsChangedEvent);
                    // The document path given as documentTimerThread must be passed again when
                    // OnClose unsubscribes.
                    EventRouter.SubscribeTo<RdiScopeFrameProvidedEvent>(TrackPointValues, documentTimerThread: DocumentFilePath);
			    }
			}

            _wpfTextViewSubscriptionsMade = true;
		}

        /// <summary>
        /// Takes the first child of the first child of the text view and casts it to Canvas; a
        /// differently shaped tree makes this throw.
        /// </summary>
        private Canvas GetTextCanvas()
        {
            return (Canvas)VisualTreeHelper.GetChild(VisualTreeHelper.GetChild((DependencyObject)_wpfTextView, 0), 0);
        }

        private void AddFloatingLabelToEditor(string text, IWpfTextViewLine line)
	    {
            var textCanvas = GetTextCanvas();

            var floatingLabel = new WpfFloatingLabel(text);
            textCanvas.Children.Add(floatingLabel);
            // Measuring with unbounded space fills DesiredSize, which the top offset below needs.
            floatingLabel.Measure(new Size(double.MaxValue, double.MaxValue));

	        // Aligns the label's bottom with the line's bottom, converting view coordinates to
	        // canvas ones; a line ending at 340 with ViewportTop 300 and a 16 high label gives top
	        // 24.
	        var top = line.Bottom - floatingLabel.DesiredSize.Height - _wpfTextView.ViewportTop;
            var left = 5;
            Canvas.SetTop(floatingLabel, top);
            Canvas.SetLeft(floatingLabel, left);
	    }

        /// <summary>
        /// Recursive: one "n/total" label on the scope's line, one "name: value" label per data
        /// value on its data point's line, then the same for each sub-frame.
        /// </summary>
        private void AddFloatingLabelsToEditor(RdiScopeFrameProvidedEvent @event, RdiScopeFrame frame)
	    {
            var lines = _wpfTextView.TextViewLines;

            var lineIndex = @event.LineIndexesByScope[frame.Scope.DurableId];

            // ScopeFrameIndex is zero based, so the first of three frames is labelled 1/3.
            var frameNumber = @event.Identifier.ScopeFrameIndex + 1;

            AddFloatingLabelToEditor(frameNumber + "/" + frame.TotalFrameCountForScope, lines[lineIndex]);

            foreach (var value in frame.DataValues)
            {
                AddFloatingLabelToEditor(value.Name + ": " + value.Value.ToStringWithNullTolerance(), lines[@event.LineIndexesByDataPoint[value.DataPoint.DurableId]]);
            }

            foreach (var subframe in frame.SubFrames)
            {
                AddFloatingLabelsToEditor(@event, subframe);
            }
	    }

        private void TrackPointValues(RdiScopeFrameProvidedEvent rdiScopeFrameProvidedEvent)
	    {
            // Events carrying no frame add no labels.
            if (rdiScopeFrameProvidedEvent.Frame == null)
                return;

            using (new PerformanceCriticalSection("TrackPointValues for " + DocumentFilePath, 100))
            {
                AddFloatingLabelsToEditor(rdiScopeFrameProvidedEvent, rdiScopeFrameProvidedEvent.Frame);
            }
	    }

        private void ColorsChangedEvent(UIColorsChangedEvent proxy)
        {
            UpdateMarkersServerHitsInternal();
        }

        /// <summary>
        /// Each call starts its own 500 ms timer whose callback queues CheckForTabPositionChange as
        /// a UI action.
        /// </summary>
        private void ScheduleNextPositionCheck()
        {
            var timer = ServiceLocator.Get<ITimerFactory>().CreateTimer(TimeSpan.FromMilliseconds(500),
                                                                           new Action(QueueTabPositionCheck), true, true, false);
        }

        /// <summary>
        /// Redraws markers when the last formatted line's bottom has moved since the previous
        /// check, then reschedules itself until MaxPositionChecks is reached.
        /// </summary>
        private void CheckForTabPositionChange()
        {
            double lastLinePosition;
            try
            {
                // An ObjectDisposedException here means the view is gone; returning ends the chain
                // because nothing is rescheduled.
                lastLinePosition = _wpfTextView.TextViewLines[_wpfTextView.TextViewLines.Count-1].Bottom;
            } 
            catch(ObjectDisposedException)
            {
                // Document closed
                return;
            }

            if (lastLinePosition != _prevViewportLastLinePosition)
            {
                UpdateMarkersServerHitsInternal();
                _prevViewportLastLinePosition = lastLinePosition;
            }

            if (_positionCheckCount < MaxPositionChecks)
            {
                _positionCheckCount++;
                ScheduleNextPositionCheck();
            }
            else
            {
                _positionCheckCount = 0;
            }
        }

        /// <summary>
        /// Adds the coverage margin as the new last column of the Grid that is the second child of
        /// the text view's parent, after removing any existing margin. It then ties the margin's
        /// LayoutTransform to the zoom layer's so the margin scales with editor zoom.
        /// </summary>
        private void AddCoverageMarginIfNotExists()
        {
            Logger.LogLine("Adding Coverage Margin for " + DocumentFilePath + " with HashCode " + GetHashCode());
            
            var textEditor = VisualTreeHelper.GetParent((DependencyObject)_wpfTextView);

            Logger.LogLine("Editor Zoom Control found! DependencyObjectType : " + textEditor.GetType().Name);
            // Logging only; the child type names help diagnose the visual tree shape the casts
            // below depend on.
            var count = VisualTreeHelper.GetChildrenCount(textEditor);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(textEditor, i);
                Logger.LogLine("DependencyObject: " + child.GetType().Name);
            }
            
            // Child index 1 of the view's parent must be a Grid, or the cast throws.
            var grid = (Grid)VisualTreeHelper.GetChild(VisualTreeHelper.GetParent((DependencyObject)_wpfTextView), 1);
            Logger.LogLine("Grid Control found! DependencyObjectType : " + grid.GetType().Name);

            RemoveMarginIfItExists();

            _marginColumnDefinition = new ColumnDefinition();
            // Width is fixed at 12; a NaN height lets the margin size automatically.
            _marginManager = new WpfEditorGridMarginManager(_marginColumnDefinition, _documentFilePath)
                {
                    Width = 12,
                    Height = double.NaN
                };

            // Inserting at Count makes the margin the rightmost column; a grid with 3 columns gets
            // it at index 3.
            var columnIndex = grid.ColumnDefinitions.Count;
            grid.ColumnDefinitions.Insert(columnIndex, _marginColumnDefinition);
            Grid.SetColumn(_marginManager, columnIndex);
            grid.Children.Add(_marginManager);
            
            Logger.LogLine("Coverage Margin initialised successfully for " + DocumentFilePath);

            // The last child with this type name holds the LayoutTransform that carries the editor
            // zoom.
            var mediaZoomControl = (Grid)WpfExtensions.GetLastChildWithTypeName(grid, "ElasticAdornmentLayer");

            Logger.LogLine("Parent-Panel found! DependencyObjectType : " + grid.GetType().Name);

            var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(FrameworkElement.LayoutTransformProperty, typeof(Grid));
            _mediaZoomControl = mediaZoomControl;
            // The lambda captures the zoom grid, and the stored delegate is the instance OnClose
            // removes.
            _zoomChangedHandler = (sender, args) => ApplyOurMarginTransformToYours(mediaZoomControl);
            descriptor.AddValueChanged(mediaZoomControl, _zoomChangedHandler);

            // Applies the current zoom once, since the handler fires only on later changes.
            ApplyOurMarginTransformToYours(mediaZoomControl);
        }

        /// <summary>
        /// Finds a margin up to four levels below the text view's parent, then removes both the
        /// element and its column so columns do not pile up.
        /// </summary>
        private void RemoveMarginIfItExists()
        {
            Logger.LogLine("Removing margin for existing tabs");
            var ourMargin = GetMarginFromParent(VisualTreeHelper.GetParent((DependencyObject)_wpfTextView), 4);
            if (ourMargin == null)
            {
                Logger.LogLine("No existing margins found");
                return;
            }

            var parent = (Grid)VisualTreeHelper.GetParent(ourMargin);
            parent.Children.Remove(ourMargin);
            parent.ColumnDefinitions.Remove(ourMargin.GetColumnDefinition());
            Logger.LogLine("Removed existing margin from grid object of type " + parent.GetType().Name);
        }

        /// <summary>
        /// Depth-first search returning the first margin found; each level lowers scanDepth by one,
        /// and reaching 0 returns null.
        /// </summary>
        private WpfEditorGridMarginManager GetMarginFromParent(DependencyObject dependencyObject, int scanDepth)
        {
            if (scanDepth <= 0) return null;
            var count = VisualTreeHelper.GetChildrenCount(dependencyObject);

            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(dependencyObject, i);
                var marginManager = child as WpfEditorGridMarginManager;
                if (marginManager != null)
                    return marginManager;

                var result = GetMarginFromParent(child, scanDepth - 1);
                if (result != null)
                    return result;
            }

            return null;
        }

        private void ApplyOurMarginTransformToYours(Grid grid)
        {
            _marginManager.LayoutTransform = grid.LayoutTransform;
        }

	    /// <summary>
	    /// A text edit queues a full marker pass as a UI action instead of redrawing inline.
	    /// </summary>
	    public override void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
	    {
            base.OnChangeLineText(pTextLineChange, fLast);
            QueuedActionHandler.QueueUIAction(UpdateAllMarkersInternal);
	    }

	    private void TextView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
	    {
	        UpdateViewportMarkers();
        }

        private void UpdateViewportMarkers()
        {
            // A redraw happens only if viewport top or bottom, line count or span end differs from
            // the last pass; scrolling by one line, for example, changes ViewportTop.
            if (_wpfTextView.ViewportTop == _prevViewportTop && _wpfTextView.ViewportBottom == _prevViewportBottom && _wpfTextView.TextViewLines.Count == _prevCountOfLines && _wpfTextView.TextViewLines.FormattedSpan.End.Position == _prevEndCharacter)
            {
                return;
            }

            using (new PerformanceCriticalSection("UpdateViewportMarkers for " + DocumentFilePath, 100))
            {
                UpdateMarkersServerHitsInternal();
            }
        }

        /// <summary>
        /// Shared redraw path: returns early when there are no markers, refreshes the margin
        /// transform, then redraws. Exceptions go to the error handler rather than escaping into
        /// the triggering event.
        /// </summary>
        private void UpdateMarkersServerHitsInternal()
        {
            try
            {
                if (Markers.Length == 0)
                    return;

                RefreshMarginRenderTransform();
                ProcessAllMarkers(_wpfTextView.TextViewLines);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex, ErrorCategory.Unknown);
            }
        }

        private void ProcessAllMarkers(IEnumerable<ITextViewLine> textViewLines)
        {
            // Nothing is drawn while the margin has no parent element.
            if (_marginManager.Parent == null)
            {
                return;
            }

            using (new PerformanceCriticalSection("UpdateMarkerServerHits for " + DocumentFilePath, 100))
            {
                // Reuses the sequence when it is already an array, otherwise copies it;
                // UpdateVisibleMarkers passes a List, which gets copied.
                var lines = textViewLines as ITextViewLine[] ?? textViewLines.ToArray();

                if (lines.Any())
                {
                    _marginManager.ClearMarkers(lines.First());
                }

                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];

                    // Only lines whose top falls within the viewport look up a marker; the other
                    // formatted lines still get a proxy, with hasMarker false.
                    var viewTop = line.Top >= _wpfTextView.ViewportTop && line.Top <= _wpfTextView.ViewportBottom;
                    CoverageMarker marker = null;
                    // The buffer line number of the line's start is the index into Markers.
                    var lineNumber = line.Snapshot.GetLineFromPosition(line.Start).LineNumber;

                    if (viewTop)
                    {
                        marker = GetMarkerAtLineIndex(lineNumber);
                    }

                    bool hasMarker = viewTop && (marker != null);


                    _marginManager.AddMarkerProxy(marker, line, _wpfTextView, lineNumber, hasMarker);
                }
                // Stored only after a full pass, so UpdateViewportMarkers skips redraws until the
                // view actually changes.
                _prevViewportBottom = _wpfTextView.ViewportBottom;
                _prevViewportTop = _wpfTextView.ViewportTop;
                _prevCountOfLines = _wpfTextView.TextViewLines.Count;
                _prevEndCharacter = _wpfTextView.TextViewLines.FormattedSpan.End.Position;
            }
        }

        /// <summary>
        /// A line number at or past Markers.Length yields null instead of throwing; 12 with 10
        /// markers returns null.
        /// </summary>
        private CoverageMarker GetMarkerAtLineIndex(int lineIndex)
        {
            if (lineIndex < Markers.Length)
            {
                var marker = Markers[lineIndex];
                return marker;
            }

            return null;
        }

        private void RefreshMarginRenderTransform()
        {
            _marginManager.RefreshMarkerTransform();
        }

        /// <summary>
        /// Unlike UpdateMarkersServerHitsInternal, this path neither refreshes the transform nor
        /// catches exceptions; UpdateMarkersUsingDispatcherThread does the catching.
        /// </summary>
        private void UpdateVisibleMarkers()
        {
            if (Markers.Length == 0)
                return;

            ProcessAllMarkers(_wpfTextView.TextViewLines.ToList());
        }

        public override void Deactivate()
        {
            base.Deactivate();
            RefreshMarginRenderTransform();
        }

        /// <summary>
        /// Unsubscribes with the same keys used in Initialise and removes the stored zoom handler.
        /// Clearing both fields makes a second close skip the removal.
        /// </summary>
        public override void OnClose()
        {
            base.OnClose();
            RefreshMarginRenderTransform();
            EventRouter.UnsubscribeFrom<UIColorsChangedEvent>(ColorsChangedEvent, null);
            EventRouter.UnsubscribeFrom<RdiScopeFrameProvidedEvent>(TrackPointValues, _documentFilePath);
            if (_zoomChangedHandler != null)
            {
                System.ComponentModel.DependencyPropertyDescriptor.FromProperty(FrameworkElement.LayoutTransformProperty, typeof(Grid))
                    .RemoveValueChanged(_mediaZoomControl, _zoomChangedHandler);
                _zoomChangedHandler = null;
                _mediaZoomControl = null;
            }
        }

        public override void UpdateMarkers()
        {
            // BeginInvoke on the text view's dispatcher runs the redraw asynchronously on the
            // thread that owns the WPF elements.
            _wpfTextView.VisualElement.Dispatcher.BeginInvoke(new RefreshMarkersDelegate(UpdateMarkersUsingDispatcherThread));
        }

        void UpdateMarkersUsingDispatcherThread()
        {
            try
            {
                UpdateVisibleMarkers();
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex, ErrorCategory.Unknown);
            }
        }

        /// <summary>
        /// The timer callback only queues the check as a UI action instead of running it directly.
        /// </summary>
        private void QueueTabPositionCheck()
        {
            QueuedActionHandler.QueueUIAction(CheckForTabPositionChange);
        }

        private void UpdateAllMarkersInternal()
        {
            using (new PerformanceCriticalSection("UpdateAllMarkersInternal for " + DocumentFilePath, 100))
            {
                UpdateMarkersServerHitsInternal();
            }
        }

        /// <summary>
        /// Parameterless delegate used to wrap the redraw method for BeginInvoke.
        /// </summary>
        private delegate void RefreshMarkersDelegate();
    }
}
