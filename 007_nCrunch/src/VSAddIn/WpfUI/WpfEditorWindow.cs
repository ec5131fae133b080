/*
 * Adds a coverage bar column beside a Visual Studio WPF text view and keeps its per-line markers
 * in step with scrolling, layout changes, edits and colour changes. Initialise obtains the WPF
 * view, mounts the bar, hooks LayoutChanged and subscribes to events. OnClose undoes that setup,
 * and RenameDocument redoes the subscriptions. refreshMarkers clears the bar and rebuilds an entry
 * for each formatted line through ensureMarkersExistForLines, giving a marker from Markers only to
 * lines whose top is inside the viewport. UpdateMarkers calls the same builder on the dispatcher
 * without clearing first. A short series of timed rechecks redraws when the last line's bottom
 * moves after the view opens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.WpfUI.Rdi;
using nCrunch.VSAddIn.Shared.WpfUI.Rdi;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.TextManager.Interop;

namespace nCrunch.VSAddIn.WpfUI
{
	public class WpfEditorWindow : EditorWindow
	{
		private bool _hasBeenInitialised;
		/// <summary>
		/// Column added to the host grid for the bar; unmountAnyExistingCoverageBar removes it.
		/// </summary>
		private ColumnDefinition _coverageColumn;
	    /// <summary>
	    /// Viewport and line snapshot from the last refresh, compared in checkForVisualRefresh so
	    /// that layout events which changed none of these values are skipped.
	    /// </summary>
	    private double _viewPortTop, _viewPortLeft, _viewPortRight, _viewPortBottom;
		/// <summary>
		/// Bottom of the last formatted line, as seen at the previous timed recheck.
		/// </summary>
		private double _lastLineBottom;
		private int _textViewLinesCount;
		private int _textViewLinesFormattedSpanEnd;
        /// <summary>
        /// Counts timed rechecks: values 0 to 7 schedule another, and reaching 8 resets the count
        /// and stops. That gives nine checks, about 500 ms apart.
        /// </summary>
        private int _codeLensChecksPerformed = 0;

		private RdiEditorWindow _rdiEditorWindow;
		private Grid _leftSelectionMargin;
		/// <summary>
		/// Kept so OnClose can detach the LayoutTransform listener from _leftSelectionMargin.
		/// </summary>
		private EventHandler _layoutTransformChangedHandler;

		public IWpfTextView WpfTextView { get; private set; }
		public WpfCoverageBar CoverageBar { get; private set; }

		public override void Initialise(VSWindowFrame frame, bool systemIsEnabled)
		{
			base.Initialise(frame, systemIsEnabled);

			// _hasBeenInitialised is set only once the coverage bar is mounted, so a later call that
			// finds a text view still mounts it and subscribes to events.
			if (TextView != null)
			{
                // A null result is logged and leaves the window uninitialised, so a later call can
                // try again.
                WpfTextView = (IWpfTextView)ServiceLocator.Get<IVsPackageServiceProvider>().GetWpfTextView(TextView);

				if (WpfTextView == null)
				{
					Logger.LogLine(LogVerbosity.Debug, "WpfTextView for " + frame.DocumentFilePath + " was returned as NULL from VS");
				}
				else if(!_hasBeenInitialised)
				{
					// Created before subscribeToEvents, which also subscribes this object through
					// the null-conditional call.
					_rdiEditorWindow = new RdiEditorWindow(new VsRdiEditor(this));

					WpfTextView.LayoutChanged += wpfTextViewLayoutChanged;
					mountCoverageBar();

				    scheduleCheckForCodeLensViewAdjustment();
                    subscribeToEvents();

					_hasBeenInitialised = true;
				}
			}
		}


	    public override bool IsInitialised
		{
			get { return _hasBeenInitialised; }
		}

		protected override void PrepareCommandContext(CommandContext context)
		{
			_rdiEditorWindow?.PrepareCommandContext(context);
		}

		public override void OnClose()
		{
			base.OnClose();
			// Markers are cleared and subscriptions dropped before the rdi window is closed.
			removeMarkers();
			unsubscribeFromEvents();

			_rdiEditorWindow?.Close();

			// Both fields are null when the bar was never mounted.
			if (_leftSelectionMargin != null && _layoutTransformChangedHandler != null)
				DependencyPropertyDescriptor.FromProperty(FrameworkElement.LayoutTransformProperty, typeof(Grid))
					.RemoveValueChanged(_leftSelectionMargin, _layoutTransformChangedHandler);
		}

		private void subscribeToEvents()
		{
			EventRouter.SubscribeTo<UIColorsChangedEvent>(colorChangedEvent);
			_rdiEditorWindow?.SubscribeToEvents();
		}

		private void unsubscribeFromEvents()
		{
			EventRouter.UnsubscribeFrom<UIColorsChangedEvent>(colorChangedEvent);
			_rdiEditorWindow?.UnsubscribeFromEvents();
		}

		protected override void RenameDocument()
		{
			// Subscriptions are dropped around the base rename and re-added after it, then the
			// markers are rebuilt for the current lines.
			unsubscribeFromEvents();
			base.RenameDocument();
			subscribeToEvents();

			removeMarkers();
			ensureMarkersExistForLines(WpfTextView.TextViewLines);
		}

		private void colorChangedEvent(UIColorsChangedEvent obj)
		{
			refreshMarkers();
		}

        private void scheduleCheckForCodeLensViewAdjustment()
        {
            // Waits 500 ms on a timer, then queues checkForCodeLensAdjustment as a UI action.
            ServiceLocator.Get<ITimerFactory>().CreateTimer(new TimeSpan(0, 0, 0, 0, 500), () =>
            {
                QueuedActionHandler.QueueUIAction(this.checkForCodeLensAdjustment);
            }, true);
        }

        private void checkForCodeLensAdjustment()
        {
            double lastLineBottom;
            try
            {
                // Bottom of the last formatted line. When it differs from the previous check,
                // lines have shifted vertically and the markers are redrawn.
                lastLineBottom = WpfTextView.TextViewLines[WpfTextView.TextViewLines.Count - 1].Bottom;
            }
            catch (ObjectDisposedException)
            {
                // The text view is already closed, no need to check for adjustments
                return;
            }
            
            if (lastLineBottom != _lastLineBottom)
            {
                refreshMarkers();
                _lastLineBottom = lastLineBottom;
            }

            // Example: the check that finds the count at 8 still redraws if needed, but resets the
            // count and schedules nothing further.
            if (_codeLensChecksPerformed == 8)
            {
                _codeLensChecksPerformed = 0;
                return;
            }

            _codeLensChecksPerformed++;

            scheduleCheckForCodeLensViewAdjustment();
        }

		public override void Deactivate()
		{
			base.Deactivate();
			removeMarkers();
		}

		private void mountCoverageBar()
		{
			Logger.LogLine("Mounting coverage bar for " + DocumentFilePath + $" (instance = {GetHashCode()})");

			Logger.LogLine("Found WpfTextView parent: " + VisualTreeHelper.GetParent(WpfTextView.VisualElement).GetType().Name);
			var numberOfSiblings = VisualTreeHelper.GetChildrenCount(VisualTreeHelper.GetParent(WpfTextView.VisualElement));
			for (var i = 0; i < numberOfSiblings; i++)
			{
				var sibling = VisualTreeHelper.GetChild(VisualTreeHelper.GetParent(WpfTextView.VisualElement), i);
				Logger.LogLine("Found WpfTextView sibling: " + sibling.GetType().Name);
			}
			
			// The host is the second child of the text view's parent, cast straight to Grid; the
			// cast throws if that child is another type.
			var parent = (Grid)VisualTreeHelper.GetChild(VisualTreeHelper.GetParent(WpfTextView.VisualElement), 1);
			Logger.LogLine("Attempting to mount coverage bar under sibling: " + parent.GetType().Name);

			// Removes a bar left by an earlier mount before adding a new one.
			unmountAnyExistingCoverageBar();

			_coverageColumn = new ColumnDefinition();
			// Fixed width of 12; a NaN height leaves the height to layout.
			CoverageBar = new WpfCoverageBar {Width = 12, Height = double.NaN};

			// Appends at the end: with three existing columns, the bar goes into column index 3.
			var column = parent.ColumnDefinitions.Count;
			parent.ColumnDefinitions.Insert(column, _coverageColumn);
			Grid.SetColumn(CoverageBar, column);
			parent.Children.Add(CoverageBar);

			Logger.LogLine("Coverage bar is now mounted for " + DocumentFilePath);

			var leftSelectionMargin = (Grid)parent.GetLastChildWithTypeName("LeftSelectionMargin");
			Logger.LogLine("Found left selection margin: " + parent.GetType().Name);

            _leftSelectionMargin = leftSelectionMargin;
            // The bar copies the left selection margin's LayoutTransform now and on each change.
            // The handler is stored so OnClose can remove it.
            _layoutTransformChangedHandler = (e, i) => applyScaleTransformToCoverageBar(leftSelectionMargin);
            DependencyPropertyDescriptor.FromProperty(FrameworkElement.LayoutTransformProperty, typeof(Grid))
				.AddValueChanged(leftSelectionMargin, _layoutTransformChangedHandler);

			applyScaleTransformToCoverageBar(leftSelectionMargin);
		}

		private void unmountAnyExistingCoverageBar()
		{
			Logger.LogLine("Checking for existing coverage bar to unmount");
			// Searches up to four levels below the text view's parent.
			var existingBar = findCoverageBar(VisualTreeHelper.GetParent(WpfTextView.VisualElement));

			if (existingBar == null)
			{
				Logger.LogLine("No existing coverage bar found");
				return;
			}

			var grid = (Grid) VisualTreeHelper.GetParent(existingBar);

			if (grid == null)
			{
                Logger.LogLine("Coverage bar is not parented to the window");
				return;
			}

			grid.Children.Remove(existingBar);
			// The column is removed only while this instance still holds a reference to it.
			if(_coverageColumn != null)
				grid.ColumnDefinitions.Remove(_coverageColumn);

			_coverageColumn = null;

			Logger.LogLine("Existing coverage has been removed from " + grid.GetType().Name);
		}

        /// <summary>
        /// Depth-limited depth-first search: with depthLeft 4, children on four levels are
        /// examined, and the first WpfCoverageBar found is returned.
        /// </summary>
        private WpfCoverageBar findCoverageBar(DependencyObject level, int depthLeft = 4)
        {
            if(depthLeft == 0)
                return null;

            var numberOfSiblings = VisualTreeHelper.GetChildrenCount(level);
            for (var i = 0; i < numberOfSiblings; i++)
            {
                var sibling = VisualTreeHelper.GetChild(level, i);

                if (sibling is WpfCoverageBar)
                    return sibling as WpfCoverageBar;

                var result = findCoverageBar(sibling, depthLeft - 1);
                
                if(result != null)
                    return result;
            }

            return null;
        }

        private void applyScaleTransformToCoverageBar(Grid leftSelectionMargin)
		{
			// Shares the margin's transform object rather than copying its values.
			CoverageBar.LayoutTransform = leftSelectionMargin.LayoutTransform;
		}

		public override void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
		{
			base.OnChangeLineText(pTextLineChange, fLast);
			// Queued as a UI action inside a performance section named after the document.
			QueuedActionHandler.QueueUIAction(() =>
			{
				using (new PerformanceCriticalSection("OnChangeLineText:" + DocumentFilePath))
					refreshMarkers();
			}); // Come back once vs has processed the update
		}

		private void wpfTextViewLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(checkForVisualRefresh);
		}

		private void checkForVisualRefresh()
		{
			// Returns only when the top, bottom, left and right viewport edges, the line count and
			// the formatted span end all equal the stored snapshot.
			if (WpfTextView.ViewportTop == _viewPortTop && WpfTextView.ViewportBottom == _viewPortBottom &&
			    WpfTextView.TextViewLines.Count == _textViewLinesCount)
			{
				if (WpfTextView.TextViewLines.FormattedSpan.End.Position == _textViewLinesFormattedSpanEnd &&
				    WpfTextView.ViewportLeft == _viewPortLeft && WpfTextView.ViewportRight == _viewPortRight)
					return;
			}

			using (new PerformanceCriticalSection("WpfTextViewLayoutChanged:" + DocumentFilePath))
			{
				refreshMarkers();
				// After redrawing, stores the new snapshot and realigns _rdiEditorWindow to the
				// visual layout.
				_viewPortBottom = WpfTextView.ViewportBottom;
				_viewPortLeft = WpfTextView.ViewportLeft;
				_viewPortRight = WpfTextView.ViewportRight;
				_viewPortTop = WpfTextView.ViewportTop;
				_textViewLinesCount = WpfTextView.TextViewLines.Count;
				_textViewLinesFormattedSpanEnd = WpfTextView.TextViewLines.FormattedSpan.End.Position;
				_rdiEditorWindow?.AlignWithVisualLayout();
			}
		}

		private void refreshMarkers()
		{
		    try
		    {
		        // With an empty Markers array, nothing is cleared or redrawn.
		        if (Markers.Length == 0)
		            return;

		        removeMarkers();
		        ensureMarkersExistForLines(WpfTextView.TextViewLines);
		    }
		    catch (Exception ex)
		    {
		        // Exceptions are logged and not rethrown, so a failed redraw does not break the
		        // calling event or timer.
		        ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
		}

        private void ensureMarkersExistForLines(IEnumerable<ITextViewLine> lines)
		{
            // If we haven't been targeted by VS yet, don't do anything
            if (CoverageBar.Parent == null)
                return;

		    using (new PerformanceCriticalSection("EnsureMarkersExistForLines:" + DocumentFilePath))
		    {
		        // Materialises the lines once, because they are enumerated twice below.
		        var lineArray = lines as ITextViewLine[] ?? lines.ToArray();

		        if (lineArray.Any())
		        {
		            var firstLine = lineArray.First();
                    // Line height is taken from the first formatted line plus one.
                    CoverageBar.SetLineHeight(firstLine.TextHeight + 1);
		        }

		        foreach (var line in lineArray)
		        {
		            // Lines whose top is outside the viewport are still passed on, with no marker
		            // and renderMarker false.
		            var renderLine = line.Top >= WpfTextView.ViewportTop && line.Top <= WpfTextView.ViewportBottom;

		            CoverageMarker marker = null;
                    // Zero-based line number in the snapshot, used both as the Markers index and
                    // as the bar's line key.
                    var lineIndex = line.Snapshot.GetLineFromPosition(line.Start).LineNumber;
		            if (renderLine)
                        marker = getMarker(lineIndex);

                    var renderMarker = renderLine && marker != null;

                    CoverageBar.CreateOrUpdateMarker(marker, lineIndex, renderMarker, base._documentFilePath, line.Bottom, WpfTextView.ViewportTop);
                }
            }
		}

		private CoverageMarker getMarker(int lineIndex)
		{
		    if (lineIndex < Markers.Length)
		        return Markers[lineIndex];

			return null;
		}

		private delegate void RefreshVisibleMarkerDelegate();

		private void alignVisibleElements()
		{
		    try
		    {
		        placeMarkersForVisibleArea();
		    }
		    catch (Exception ex)
		    {
		        ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
		}

		private void removeMarkers()
		{
			CoverageBar?.ClearMarkers();
		}

		private void placeMarkersForVisibleArea()
		{
			if (Markers.Length == 0)
				return;

			// Unlike refreshMarkers, existing markers are not cleared first.
			ensureMarkersExistForLines(WpfTextView.TextViewLines.ToList());
		}

		#region Overrides of EditorWindow

		public override void UpdateMarkers()
		{
			// BeginInvoke posts the work asynchronously to the text view's dispatcher thread at
			// Normal priority.
			WpfTextView.VisualElement.Dispatcher.BeginInvoke(new RefreshVisibleMarkerDelegate(alignVisibleElements), System.Windows.Threading.DispatcherPriority.Normal, null);
		}

		#endregion
	}
}
