/*
 * Draws coverage markers in a WPF margin column that it adds beside a Visual Studio text view. It
 * also shows runtime data inspection values as floating labels on the view's canvas. Initialise
 * resolves the IWpfTextView and, once, inserts the margin, hooks layout changes, starts a 500
 * millisecond timer and subscribes to colour and scope frame events. OnClose removes the transform
 * hook and both subscriptions. Markers come from the base class's Markers array, indexed by
 * zero-based line number. Viewport values cached after each render let layout changes skip
 * redraws, and rendering is pushed through the UI action queue or the view's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.Shared.WpfUI;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.WpfUI.Margin;

namespace nCrunch.VSAddIn.WpfUI
{
    public class WpfEditorWindow : EditorWindow
    {
        /// <summary>
        /// Editor view resolved in Initialise. Every rendering path reads it, so it must be set
        /// before any marker is drawn.
        /// </summary>
        private IWpfTextView _textView;
        private bool _initialised;
        /// <summary>
        /// Margin element that draws the markers. RenderFirstMarkers creates it and places it in
        /// its own column of the editor's content grid.
        /// </summary>
        private WpfAdornment _wpfAdornment;
        /// <summary>
        /// Column added to hold the adornment. RemoveMarkers takes it out again through the
        /// adornment's GridColumn.
        /// </summary>
        private ColumnDefinition _gridcolumn;
        /// <summary>
        /// Kept so OnClose can remove the same value-changed handler from the same grid it was
        /// added to.
        /// </summary>
        private Grid _mainGrid;
        private EventHandler _gridTransformChangedHandler;

        /// <summary>
        /// Viewport state as of the last completed render. ViewportChanged compares against these
        /// values to skip redundant redraws.
        /// </summary>
        private double _viewportTop;
        private double _viewportBottom;
        /// <summary>
        /// Bottom of the last formatted line as seen by the previous timer tick. A change triggers
        /// a redraw.
        /// </summary>
        private double _documentBottom;
        private int _viewportLineCount;
        private int _viewportCharacterCount;
        /// <summary>
        /// Counts timer ticks. SetUpTimer is called again until the count reaches 8, then the count
        /// resets to 0.
        /// </summary>
        private int _markerNotDrawnRenderLoopCount;

        public override void Initialise(
            VSWindowFrame frame,
            bool systemIsEnabled)
        {
            // The base initialisation runs first, and TextView is only read after it.
            base.Initialise(frame, systemIsEnabled);

            // With no text view nothing editor-specific is set up here.
            if (TextView != null)
            {
                // The service provider turns the text manager view into its WPF editor view, and
                // the cast assumes the result is an IWpfTextView. This lookup runs on every call,
                // even after the one-time setup.
                _textView = (IWpfTextView)ServiceLocator.Get<IVsPackageServiceProvider>().GetWpfTextView(TextView);

                if (!_initialised)
                {
                    _textView.LayoutChanged += OnViewLayoutChanged;

                    // Must come before SetUpTimer and the subscriptions, because it creates
                    // _wpfAdornment, which the timer and event handlers draw on.
                    RenderFirstMarkers();

                    SetUpTimer();

                    EventRouter.SubscribeTo<UIColorsChangedEvent>(
                        OnUiColoursChanged,
                        EventSubscriptionThread.UIThread);
                    // Subscribes with this document's path, the same key that OnClose passes when
                    // unsubscribing.
                    EventRouter.SubscribeTo<RdiScopeFrameProvidedEvent>(
                        OnRdiScopeFrameProvided,
                        EventSubscriptionThread.UIThread,
                        _documentFilePath);
                }
            }

            // This is set only once a text view was found, so a later call with a text view still
            // runs the one-time setup.
            _initialised |= TextView != null;
        }

        /// <summary>
        /// Returns the first child of the view's first visual child, cast to Canvas. This depends
        /// on that exact shape of the editor's visual tree; a different child type makes the cast
        /// throw.
        /// </summary>
        private Canvas GetCanvas()
        {
            return
                (Canvas)VisualTreeHelper.GetChild(
                    VisualTreeHelper.GetChild((DependencyObject)_textView, 0),
                    0);
        }

        private void AddFloatingLabel(
            string labelText,
            IWpfTextViewLine textViewLine)
        {
            var floatingLabel = new WpfFloatingLabel(labelText);

            GetCanvas().Children.Add(floatingLabel);

            // Measuring with unbounded space makes DesiredSize the label's natural size, which the
            // placement below needs before layout has run.
            floatingLabel.Measure(
                new System.Windows.Size(
                    double.MaxValue,
                    double.MaxValue));

            double bottom = textViewLine.Bottom;
            System.Windows.Size desiredSize = floatingLabel.DesiredSize;
            // Aligns the label's bottom with the line's bottom and shifts from view coordinates to
            // canvas coordinates by subtracting ViewportTop. For example, a line bottom of 500, a
            // label height of 16 and a viewport top of 300 give a top of 184.
            double top = bottom - desiredSize.Height - _textView.ViewportTop;
            Canvas.SetTop(
                floatingLabel,
                top);
            // Every label sits 5 units from the left edge of the canvas.
            Canvas.SetLeft(
                floatingLabel,
                5.0);
        }

        /// <summary>
        /// Recursively adds one label giving the frame's position among its scope's frames, then
        /// one label per data value, then repeats for each sub-frame. Line indexes come from the
        /// event's maps keyed by durable id. A key missing from a map throws KeyNotFoundException,
        /// and the index must fall within the view's formatted lines.
        /// </summary>
        private void RenderValueExtentsForTestFrame(
            RdiScopeFrameProvidedEvent evt,
            RdiScopeFrame scopeFrame)
        {
            // Despite its name, this holds the view's formatted lines, indexed by position within
            // the formatted set.
            var canvas = _textView.TextViewLines;

            int lineIndex = evt.LineIndexesByScope[scopeFrame.Scope.DurableId];

            // Left-to-right evaluation adds 1 as an integer before any string joins. A zero-based
            // ScopeFrameIndex of 0 with 3 frames therefore reads "1 of 3".
            AddFloatingLabel(
                evt.Identifier.ScopeFrameIndex + 1 +
                " of " +
                scopeFrame.TotalFrameCountForScope,
                canvas[lineIndex]);

            foreach (RdiScopeFrame.DataPointValue dataValue in scopeFrame.DataValues)
            {
                AddFloatingLabel(
                    dataValue.Name + ": " + dataValue.Value.ToStringWithNullTolerance(),
                    canvas[evt.LineIndexesByDataPoint[dataValue.DataPoint.DurableId]]);
            }

            foreach (RdiScopeFrame subFrame in scopeFrame.SubFrames)
            {
                RenderValueExtentsForTestFrame(
                    evt,
                    subFrame);
            }
        }

        private void OnRdiScopeFrameProvided(RdiScopeFrameProvidedEvent evt)
        {
            // Events that carry no frame add no labels.
            if (evt.Frame == null)
            {
                return;
            }

            using (new PerformanceCriticalSection("RDI Renderer " + DocumentFilePath, 100))
            {
                RenderValueExtentsForTestFrame(
                    evt,
                    evt.Frame);
            }
        }

        /// <summary>
        /// Any UI colour change triggers a full redraw of the markers.
        /// </summary>
        private void OnUiColoursChanged(UIColorsChangedEvent evt)
        {
            RenderMarkers();
        }

        /// <summary>
        /// Creates a 500 millisecond timer through the factory; TimeSpan's fifth argument is
        /// milliseconds. The timer's callback is OnTimerTick, and OnTimerElapsed calls this method
        /// again to keep the check going.
        /// </summary>
        private void SetUpTimer()
        {
            ServiceLocator.Get<ITimerFactory>().
                CreateTimer(
                    new TimeSpan(
                        0,
                        0,
                        0,
                        0,
                        500),
                    OnTimerTick,
                    true,
                    true,
                    false);
        }

        /// <summary>
        /// Reads the bottom of the last formatted line, redraws if it moved since the previous
        /// tick, and then decides whether to re-arm the timer.
        /// </summary>
        private void OnTimerElapsed()
        {
            double documentBottom;

            try
            {
                documentBottom = _textView
                    .TextViewLines[
                        _textView.TextViewLines.Count - 1]
                    .Bottom;
            }
            catch (ObjectDisposedException)
            {
                // Usually results from us trying to get TextViewLines after the document has been closed.
                // To avoid having to lock the editor-specific object against being disposed on another thread,
                // we'll just catch the exception instead.  Note that cancelling the timer on close is not
                // good enough as this isn't a foolproof, synchronous stop.
                return;
            }

            // _documentBottom starts at 0, so the first tick redraws unless the last line ends
            // exactly at 0.
            if (documentBottom != _documentBottom)
            {
                RenderMarkers();

                _documentBottom = documentBottom;
            }

            // Starting from a count of 0, ticks raise it to 1 through 8, each calling SetUpTimer.
            // The ninth tick resets the count to 0 and does not call SetUpTimer.
            if (_markerNotDrawnRenderLoopCount == 8)
            {
                _markerNotDrawnRenderLoopCount = 0;
            }
            else
            {
                _markerNotDrawnRenderLoopCount++;
                SetUpTimer();
            }
        }

        public override void Deactivate()
        {
            // Clears the drawn markers when the window is deactivated; the next render draws them
            // again.
            base.Deactivate();

            WipeMarkers();
        }

        public override void OnClose()
        {
            base.OnClose();

            WipeMarkers();

            // _mainGrid is only set once RenderFirstMarkers has run, which needs a text view.
            // Until then there is no handler to remove.
            if (_mainGrid != null)
            {
                DependencyPropertyDescriptor.FromProperty(
                    FrameworkElement.LayoutTransformProperty,
                    typeof(Grid)).RemoveValueChanged(_mainGrid, _gridTransformChangedHandler);
            }

            // Uses the same handlers and path key that Initialise subscribed with.
            EventRouter.UnsubscribeFrom<UIColorsChangedEvent>(OnUiColoursChanged);
            EventRouter.UnsubscribeFrom<RdiScopeFrameProvidedEvent>(
                OnRdiScopeFrameProvided,
                _documentFilePath);
        }

        /// <summary>
        /// Builds the marker margin. It logs the editor grid's children for diagnosis, removes any
        /// adornment left in the tree, appends a column holding a 12-wide WpfAdornment, and mirrors
        /// a sibling Grid's layout transform onto it.
        /// </summary>
        private void RenderFirstMarkers()
        {
            Logger.LogLine("Rendering first markers for " + DocumentFilePath + " (window " + GetHashCode() + ")");

            DependencyObject editorContentGrid = VisualTreeHelper.GetParent((DependencyObject)_textView);

            Logger.LogLine("Editor content grid: " + editorContentGrid.GetType().Name);

            int childrenCount = VisualTreeHelper.GetChildrenCount(editorContentGrid);

            for (int index = 0; index < childrenCount; ++index)
            {
                DependencyObject child = VisualTreeHelper.GetChild(editorContentGrid, index);

                Logger.LogLine("Editor content grid child: " + child.GetType().Name);
            }

            // Assumes the second child of the view's parent is a Grid; the margin column goes into
            // that grid.
            var parentGrid = (Grid)VisualTreeHelper.GetChild(VisualTreeHelper.GetParent((DependencyObject)_textView), 1);

            Logger.LogLine("Content grid: " + parentGrid.GetType().Name);

            // Removes an adornment already in the tree, so that repeated setup does not leave two
            // margins.
            RemoveMarkers();

            _gridcolumn = new ColumnDefinition();

            // A Height of NaN is WPF's Auto value, so the adornment's height is not fixed.
            _wpfAdornment = new WpfAdornment(_gridcolumn, _documentFilePath) { Width = 12.0, Height = double.NaN };

            // Inserting at Count appends the column last. A grid with 3 columns gets the new one
            // at index 3.
            int insertIndex = parentGrid.ColumnDefinitions.Count;
            parentGrid.ColumnDefinitions.Insert(insertIndex, _gridcolumn);
            Grid.SetColumn(
                _wpfAdornment,
                insertIndex);

            parentGrid.Children.Add(_wpfAdornment);

            Logger.LogLine("Setting-up layout transform binding from Grid child of: " + DocumentFilePath);

            // Takes the last direct child whose type name is exactly "Grid". If there is none, the
            // cast yields null and AddValueChanged below throws.
            var mainGrid = (Grid)parentGrid.GetLastChildWithTypeName("Grid");

            Logger.LogLine("MainGrid: " + parentGrid.GetType().Name);

            var dependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(
                FrameworkElement.LayoutTransformProperty,
                typeof(Grid));

            _mainGrid = mainGrid;
            // The delegate is stored so that OnClose can pass the identical instance to
            // RemoveValueChanged; a new lambda there would not match it.
            _gridTransformChangedHandler = (sender, e) => OnGridTransformChanged(mainGrid);
            dependencyPropertyDescriptor.AddValueChanged(
                mainGrid,
                _gridTransformChangedHandler);

            // Applies the current transform at once, because the value-changed hook only reports
            // later changes.
            OnGridTransformChanged(mainGrid);
        }

        /// <summary>
        /// Searches up to four levels below the view's parent for an existing WpfAdornment. If one
        /// is found, it is removed together with its column from the grid that holds it.
        /// </summary>
        private void RemoveMarkers()
        {
            Logger.LogLine("RemoveMarkers");

            WpfAdornment existingAdornment = FindAdornment(VisualTreeHelper.GetParent((DependencyObject)_textView), 4);

            if (existingAdornment == null)
            {
                Logger.LogLine("RemoveMarkers - adornment not found");
                return;
            }

            // The cast assumes the adornment's visual parent is a Grid, as RenderFirstMarkers
            // places it.
            var existingGrid = (Grid)VisualTreeHelper.GetParent(existingAdornment);

            existingGrid.Children.Remove(existingAdornment);
            // Removing the column as well keeps the grid's column count from growing with each
            // setup.
            existingGrid.ColumnDefinitions.Remove(existingAdornment.GridColumn);

            Logger.LogLine("RemoveMarkers - removed adornment from grid: " + existingGrid.GetType().Name);
        }

        /// <summary>
        /// Depth-first search that returns the first WpfAdornment found. stackRemaining bounds the
        /// depth: 4 checks children down to four levels below parent, and 0 returns null at once.
        /// </summary>
        private WpfAdornment FindAdornment(
            DependencyObject parent,
            int stackRemaining)
        {
            if (stackRemaining == 0)
            {
                return null;
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int index = 0; index < childrenCount; ++index)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);

                if (child is WpfAdornment adornment)
                {
                    return adornment;
                }

                WpfAdornment result = FindAdornment(
                    child,
                    stackRemaining - 1);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        private void OnGridTransformChanged(Grid changedGrid)
        {
            // Mirrors the main grid's layout transform onto the adornment, so that the margin is
            // transformed like the editor content.
            _wpfAdornment.LayoutTransform = changedGrid.LayoutTransform;
        }

        public override void OnChangeLineText(
            TextLineChange[] pTextLineChange,
            int fLast)
        {
            base.OnChangeLineText(pTextLineChange, fLast);

            // Queues the redraw on the UI action queue instead of drawing inside the text change
            // callback.
            QueuedActionHandler.QueueUIAction(
                RenderMarkersAfterLineChange,
                false);
        }

        private void OnViewLayoutChanged(
            object sender,
            TextViewLayoutChangedEventArgs e)
        {
            ViewportChanged();
        }

        private void ViewportChanged()
        {
            if (_textView.ViewportTop == _viewportTop &&
                _textView.ViewportBottom == _viewportBottom &&
                _textView.TextViewLines.Count == _viewportLineCount &&
                _textView.TextViewLines.FormattedSpan.End.Position == _viewportCharacterCount)
            {
                // Avoid rendering if no viewport changes that would effect the display have been made
                return;
            }

            using (new PerformanceCriticalSection("Marker Renderer " + DocumentFilePath, 100))
            {
                RenderMarkers();
            }
        }

        /// <summary>
        /// Full redraw. It is skipped when there are no markers; otherwise it clears all drawn
        /// markers and redraws every formatted line. Exceptions are logged instead of propagated,
        /// so a failed render does not escape into the event or timer that called it.
        /// </summary>
        private void RenderMarkers()
        {
            try
            {
                // With no markers the cached viewport values are not updated, so the next layout
                // change tries again.
                if (Markers.Length == 0)
                {
                    return;
                }

                WipeMarkers();
                RenderMarkers(_textView.TextViewLines);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        /// <summary>
        /// Draws or hides a marker for each given line, then records the viewport state that
        /// ViewportChanged compares with.
        /// </summary>
        private void RenderMarkers(IEnumerable<ITextViewLine> items)
        {
            // An adornment with no parent is not drawn on, and the viewport cache is left
            // unchanged.
            if (_wpfAdornment.Parent == null)
            {
                return;
            }

            using (new PerformanceCriticalSection("Rendering WpfTextView markers for " + DocumentFilePath, 100))
            {
                // Reuses the sequence if it is already an array. Otherwise it is copied once,
                // because it is enumerated more than once below.
                ITextViewLine[] viewLines = items as ITextViewLine[] ??
                                            items.ToArray<ITextViewLine>();

                if (viewLines.Any<ITextViewLine>())
                {
                    _wpfAdornment.SetFileContentTop(viewLines.First<ITextViewLine>());
                }

                foreach (ITextViewLine item in viewLines)
                {
                    // A line counts as visible when its top lies within the viewport, inclusive at
                    // both ends. Formatted lines outside it get a null marker.
                    bool withinVisibleRange = item.Top >= _textView.ViewportTop &&
                                              item.Top <= _textView.ViewportBottom;

                    CoverageMarker marker = null;

                    // Converts the line's start position to a zero-based snapshot line number,
                    // which indexes Markers.
                    int lineNumber = item.Snapshot.GetLineFromPosition(item.Start).LineNumber;

                    if (withinVisibleRange)
                    {
                        marker = GetMarkerForLineNumber(lineNumber);
                    }

                    bool shouldBeVisibleInMargin = withinVisibleRange && marker != null;

                    // Called for every line, visible or not, with a flag saying whether the marker
                    // should show, so DrawMarker also handles lines that show nothing.
                    _wpfAdornment.DrawMarker(
                        marker,
                        item,
                        _textView,
                        lineNumber,
                        shouldBeVisibleInMargin);
                }

                // Saved only after the whole loop completes, so an exception above keeps the old
                // values and the next layout change renders again.
                _viewportBottom = _textView.ViewportBottom;
                _viewportTop = _textView.ViewportTop;
                _viewportLineCount = _textView.TextViewLines.Count;
                _viewportCharacterCount = _textView.TextViewLines.FormattedSpan.End.Position;
            }
        }

        private CoverageMarker GetMarkerForLineNumber(int lineNumber)
        {
            int index = lineNumber;

            if (index < Markers.Length)
            {
                return Markers[lineNumber];
            }

            return null;
        }

        /// <summary>
        /// Unlike the parameterless RenderMarkers, this draws over existing markers without wiping
        /// them first. It copies the formatted lines into a list before drawing.
        /// </summary>
        private void RenderFirstLines()
        {
            try
            {
                if (Markers.Length == 0)
                {
                    return;
                }

                RenderMarkers(_textView.TextViewLines.ToList());
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        /// <summary>
        /// Dispatcher.BeginInvoke takes a Delegate, so this parameterless delegate type wraps
        /// RenderFirstLines.
        /// </summary>
        private delegate void ItemRenderDelegate();

        public override void UpdateMarkers()
        {
            // Queues the drawing on the view's dispatcher, so it runs later on the view's thread
            // and the caller does not wait.
            _textView.VisualElement.Dispatcher.BeginInvoke(
                new ItemRenderDelegate(RenderFirstLines));
        }

        private void WipeMarkers()
        {
            // Needs _wpfAdornment, which RenderFirstMarkers creates.
            _wpfAdornment.RemoveAll();
        }

        private void OnTimerTick()
        {
            // The timer callback only hands the check to the UI action queue, because
            // OnTimerElapsed reads the WPF view.
            QueuedActionHandler.QueueUIAction(
                OnTimerElapsed,
                false);
        }

        private void RenderMarkersAfterLineChange()
        {
            // Timed full redraw, queued by OnChangeLineText after line text changes.
            using (new PerformanceCriticalSection("Rendering first WpfTextView markers for " + DocumentFilePath, 100))
            {
                RenderMarkers();
            }
        }
    }
}
