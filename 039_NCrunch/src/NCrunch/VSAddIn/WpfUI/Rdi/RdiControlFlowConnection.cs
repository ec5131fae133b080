/*
 * Draws one control-flow arrow between two markers as a WPF Image on the editor canvas.
 * LinkMarkers records both markers and links them back to this connection. It then works out the
 * extents and direction of the arrow and gets a shared drawing from RdiControlFlowDrawingFactory.
 * AlignWithViewport later turns the stored Left and LineIndex into canvas coordinates, or hides
 * the image. MapIndexes moves the line indexes after document edits and calls LinkMarkers again
 * when the shape changes. A connection built with an async pause time is drawn thicker and shows a
 * popup with that time while the mouse is over it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.Instrumentation;
using nCrunch.Core.Tracing;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    /// <summary>
    /// Keeps document-space geometry (Left, line indexes, VerticalOffset) separately from its
    /// canvas position, which only AlignWithViewport sets.
    /// </summary>
    public class RdiControlFlowConnection : Image, IRdiRenderableElement
    {
        private LightweightColor _color;
        private LinkState _linkState;
        private RdiRenderingSystem _renderingSystem;
        private RdiControlFlowDrawingSpecification _highlightDrawingSpecification;
        private RdiControlFlowDrawing _normalDrawing;
        private RdiControlFlowDrawing _highlightDrawing;
        /// <summary>
        /// Kept so that MapIndexes can call LinkMarkers again with the same window height.
        /// </summary>
        private double _windowHeight;
        private RdiControlFlowMarker _origin;
        private RdiControlFlowMarker _destination;
        /// <summary>
        /// Marker Left values captured at the last link; MapIndexes compares them with the markers'
        /// current values to tell whether a marker moved sideways.
        /// </summary>
        private double _originLeft;
        private double _destinationLeft;
        /// <summary>
        /// A non-null value makes this an async transition; it is also the time shown in the popup.
        /// </summary>
        private uint? _asyncPauseTime;

        public RdiControlFlowConnection(RdiRenderingSystem renderingSystem, LightweightColor color, uint? asyncPauseTime)
        {
            _renderingSystem = renderingSystem;
            _color = color;
            _asyncPauseTime = asyncPauseTime;

            if (IsAsyncTransition)
                Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Returns the vertical span between two markers in canvas units, using the window edge for
        /// any hidden end: a hidden top counts as 0 and a hidden bottom as windowHeight. Example:
        /// top marker at 40 and bottom hidden with windowHeight 300 gives 260.
        /// </summary>
        private double calculateConnectionLineHeight(RdiControlFlowMarker topMarker, RdiControlFlowMarker bottomMarker, double windowHeight)
        {
            var topPosition = 0.0;
            var bottomPosition = windowHeight;

            if (topMarker.Visibility == Visibility.Visible)
                topPosition = Canvas.GetTop(topMarker);

            if (bottomMarker.Visibility == Visibility.Visible)
                bottomPosition = Canvas.GetTop(bottomMarker);

            return bottomPosition - topPosition;
        }

        /// <summary>
        /// Must run before AlignWithViewport or the highlight methods do anything useful, because
        /// it produces the drawing, Left, VerticalOffset and the line indexes they use.
        /// </summary>
        public void LinkMarkers(RdiControlFlowMarker origin, RdiControlFlowMarker destination, double windowHeight)
        {
            _origin = origin;
            _destination = destination;
            _windowHeight = windowHeight;

            _originLeft = origin.Left;
            _destinationLeft = destination.Left;    

            // Back references let each marker reach the connection that leaves it and the one that
            // arrives at it.
            origin.DestinationConnection = this;
            destination.OriginConnection = this;

            OriginLineIndex = origin.LineIndex;
            DestinationLineIndex = destination.LineIndex;
            // The image is anchored at the upper of the two lines, and the drawing extends
            // downward from there.
            LineIndex = Math.Min(origin.LineIndex, destination.LineIndex);

            LinkState destinationState;

            // Counts how many ends are hidden: both hidden gives None, one hidden gives Partial,
            // and none hidden gives Full.
            if (origin.Visibility == Visibility.Hidden && destination.Visibility == Visibility.Hidden)
                destinationState = LinkState.None;
            else if (origin.Visibility == Visibility.Hidden || destination.Visibility == Visibility.Hidden)
                destinationState = LinkState.Partial;
            else
                destinationState = LinkState.Full;

            // None and Full are rebuilt only when the state changes, while Partial is rebuilt on
            // every call; MapIndexes sets Invalid so the rebuild cannot be skipped.
            if (_linkState == destinationState && destinationState != LinkState.Partial)
                return;

            // The popup was placed from the old canvas position, so it is closed rather than left
            // in the wrong place.
            _popup?.Close();
            _popup = null;

            var origLeft = origin.Left;
            var destLeft = destination.Left;

            if (origLeft != destLeft)
            {
                // Ends less than a third of a line apart are snapped together, and the estimated
                // side moves to the other. Example: LineHeight 15 gives a threshold of 5; an
                // estimated origin at 100 and a destination at 104 both become 104, so
                // HorizontalLength is 0 and the arrow is straight.
                if (Math.Abs(origin.Left - destination.Left) <= _renderingSystem.LineHeight/3.0)
                {
                    if (origin.LeftPositionIsEstimate)
                    {
                        origLeft = destLeft;
                    }
                    else
                    {
                        destLeft = origLeft;
                    }
                }
            }
            
            double horizontalDistance;
            bool goesForward;

            // Left is always the centre of the leftmost marker and horizontalDistance is never
            // negative; the direction is carried separately in goesForward.
            if (origLeft <= destLeft)
            {
                Left = origLeft + origin.CenterX;
                horizontalDistance = destLeft - origLeft;
                goesForward = true;
            }
            else
            {
                Left = destLeft + destination.CenterX;
                horizontalDistance = origLeft - destLeft;
                goesForward = false;
            }

            double verticalDistance;
            bool goesDown;

            // The height is always measured from the upper marker downward, and goesDown records
            // whether the flow follows that direction.
            if (origin.LineIndex <= destination.LineIndex)
            {
                verticalDistance = calculateConnectionLineHeight(origin, destination, windowHeight);
                goesDown = true;
            }
            else
            {
                verticalDistance = calculateConnectionLineHeight(destination, origin, windowHeight);
                goesDown = false;
            }

            // Half a line height puts the start of the line in the middle of the anchor row.
            VerticalOffset = _renderingSystem.LineHeight/2.0;

            // A hidden origin makes the line start at the window edge, so the line is lengthened
            // by the same half line.
            if (origin.Visibility == Visibility.Hidden)
                verticalDistance += VerticalOffset;

            var thickness = IsAsyncTransition ? 2 : 1;

            var drawingSpecification = new RdiControlFlowDrawingSpecification(horizontalDistance, verticalDistance, _renderingSystem.LineHeight, thickness, _color, goesForward, goesDown);
            // Same geometry in the mouse-over colour; the drawing itself is built only when first
            // needed by HighlightDrawing, and it is cleared here because its geometry is now
            // stale.
            _highlightDrawingSpecification = new RdiControlFlowDrawingSpecification(horizontalDistance, verticalDistance, _renderingSystem.LineHeight, thickness, _renderingSystem.MouseOverColor, goesForward, goesDown);
            _highlightDrawing = null;
            
            var drawing = RdiControlFlowDrawingFactory.GetDrawing(drawingSpecification);
            
            // The factory returns null when both lengths are zero; Source is then left as it was,
            // and the null _normalDrawing makes SetHighlightState do nothing.
            if (drawing != null)
            {
                Source = drawing.Image;
                // The image's origin is the top-left of the geometry bounds, which can lie left of
                // or above the arrow's start, so those bounds are added to line the image up
                // again.
                Left += drawing.OffsetX;
                VerticalOffset += drawing.OffsetY;
            }

            _normalDrawing = drawing;

            _linkState = destinationState;
        }

        /// <summary>
        /// Built on first use from the specification stored by LinkMarkers; the factory cache means
        /// equal specifications share one drawing.
        /// </summary>
        private RdiControlFlowDrawing HighlightDrawing
        {
            get
            {
                if (_highlightDrawing == null)
                    _highlightDrawing = RdiControlFlowDrawingFactory.GetDrawing(_highlightDrawingSpecification);

                return _highlightDrawing;
            }
        }

        /// <summary>
        /// Switches Source between the normal and mouse-over drawings; this does nothing until
        /// LinkMarkers has produced a drawing.
        /// </summary>
        public void SetHighlightState(bool isHighlighted)
        {
            if (_normalDrawing == null)
                return;

            if (isHighlighted)
            {
                Source = HighlightDrawing?.Image;
            }
            else
            {
                Source = _normalDrawing?.Image;
            }
        }

        public double Left { get; set; }
        public int LineIndex { get; set; }
        public int OriginLineIndex { get; set; }
        public int DestinationLineIndex { get; set; }

        public bool VisibleByDefault => true;

        public bool IsAsyncTransition => _asyncPauseTime != null;

        public int ZIndex => 4;

        public double VerticalOffset { get; private set; }

        /// <summary>
        /// Places the image on the canvas using the current viewport. The image is hidden when
        /// neither end line is visible, when a line index is negative, or when its left edge is
        /// scrolled off to the left.
        /// </summary>
        public void AlignWithViewport()
        {
            Measure(new Size(double.MaxValue, double.MaxValue));

            bool originIsVisible = _renderingSystem.LineIndexIsVisible(OriginLineIndex);
            bool destinationIsVisible = _renderingSystem.LineIndexIsVisible(DestinationLineIndex);

            if ((!originIsVisible && !destinationIsVisible) || OriginLineIndex < 0 || DestinationLineIndex < 0)
            {
                Visibility = Visibility.Hidden;
                return;
            }

            // Turns the document-space Left into a viewport-relative value; a negative result
            // means the left edge is scrolled out of view.
            var desiredLeft = Left - _renderingSystem.ViewportLeft;

            if (desiredLeft < 0 || double.IsInfinity(desiredLeft))
            {
                Visibility = Visibility.Hidden;
                return;
            }

            var translatedTop = _renderingSystem.ConvertLineIndexToCanvasVerticalOffset(LineIndex);

            var desiredTop = translatedTop == double.NaN ? 0 : translatedTop + VerticalOffset;

            if (double.IsInfinity(desiredTop))
            {
                Visibility = Visibility.Hidden;
                return;
            }

            Canvas.SetTop(this, desiredTop);
            Canvas.SetLeft(this, desiredLeft);
            Panel.SetZIndex(this, ZIndex);

            if(VisibleByDefault)
                Visibility = Visibility.Visible;
            else
                Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Called after document edits with maps from old lines to new lines. The arrow is rebuilt
        /// only when the span between its ends changes or a marker moved sideways; a plain shift of
        /// both lines only updates the indexes.
        /// </summary>
        public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
        {
            if (_origin == null || _destination == null)
                return;

            // Recorded before remapping so that lines inserted or removed between the two ends can
            // be detected.
            var distanceBetweenIndexes = DestinationLineIndex - OriginLineIndex;

            LineIndex = map.GetUpdatedLineForLine(LineIndex);
            OriginLineIndex = map.GetUpdatedLineForLine(OriginLineIndex);
            DestinationLineIndex = map.GetUpdatedLineForLine(DestinationLineIndex);

            if (DestinationLineIndex - OriginLineIndex != distanceBetweenIndexes ||
                _origin.Left != _originLeft ||
                _destination.Left != _destinationLeft)
            {
                // Force a link refresh
                _linkState = LinkState.Invalid;
                LinkMarkers(_origin, _destination, _windowHeight);
            }
        }

        /// <summary>
        /// Errors in the handler are passed to ErrorHandler instead of escaping into WPF event
        /// dispatch; only async transitions open a popup.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                base.OnMouseEnter(e);

                if (IsAsyncTransition)
                    SetPopupStatus(true);
            }, null);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
               base.OnMouseLeave(e);
               
               if(IsAsyncTransition)
                    SetPopupStatus(false);
            }, null);
        }

        private enum LinkState
        {
            None,
            Full,
            Partial,
            Invalid
        }

        private RdiControlFlowConnectionPopup _popup;

        /// <summary>
        /// Can be called repeatedly: at most one popup exists at a time, and a call that matches
        /// the current state does nothing.
        /// </summary>
        public void SetPopupStatus(bool isVisible)
        {
            if (_popup != null && !isVisible)
            {
                _popup.Close();
                _popup = null;
                return;
            }

            if (_popup == null && isVisible)
            {
                // Reads _asyncPauseTime.Value, so it may only run for async transitions. The popup
                // adds itself to the overlay and is placed 20 right of and 10 below this image's
                // canvas position, above other elements.
                _popup = new RdiControlFlowConnectionPopup(_renderingSystem, _asyncPauseTime.Value);
                Canvas.SetLeft(_popup, Canvas.GetLeft(this) + 20);
                Canvas.SetTop(_popup, Canvas.GetTop(this) + 10);
                Panel.SetZIndex(_popup, 999999);
            }
        }

        /// <summary>
        /// Shows the origin and destination line indexes, for example "12 - 30".
        /// </summary>
        public override string ToString()
        {
            return OriginLineIndex + " - " + DestinationLineIndex;
        }
    }
}
