/*
 * Draws one control-flow connection between two markers as a cached line-and-arrow image and keeps
 * that image placed over the editor viewport. LinkMarkers binds the origin and destination markers
 * and works out the connector's size and direction from their positions. It then takes the image
 * from RdiControlFlowDrawingFactory, and AlignWithViewport turns the stored document position into
 * canvas coordinates and chooses visibility. After edits, MapIndexes follows the shifted line
 * numbers and calls LinkMarkers again when the shape has changed. Async transitions get a thicker
 * line, and hovering one shows an RdiControlFlowConnectionPopup with its pause time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiControlFlowConnection : Image, IRdiRenderableElement
    {
        private readonly LightweightColor _color;
        /// <summary>
        /// The default value is None, so a first LinkMarkers call with both markers hidden returns
        /// early and builds no image.
        /// </summary>
        private LinkState _linkState;
        private readonly RdiRenderingSystem _renderingSystem;
        /// <summary>
        /// Kept so the mouse-over image is built only on first use, through HighlightDrawing.
        /// </summary>
        private RdiControlFlowDrawingSpecification _highlightDrawingSpecification;
        private RdiControlFlowDrawing _normalDrawing;
        private RdiControlFlowDrawing _highlightDrawing;
        private double _windowHeight;
        /// <summary>
        /// The marker references and their Left values from link time; MapIndexes compares against
        /// them to detect horizontal moves.
        /// </summary>
        private RdiControlFlowMarker _origin;
        private RdiControlFlowMarker _destination;
        private double _originLeft;
        private double _destinationLeft;
        /// <summary>
        /// A non-null value makes this an async transition, and the popup displays that value.
        /// </summary>
        private readonly uint? _asyncPauseTime;
        private RdiControlFlowConnectionPopup _popup;

        public RdiControlFlowConnection(RdiRenderingSystem renderingSystem, LightweightColor color, uint? asyncPauseTime)
        {
            _renderingSystem = renderingSystem;
            _color = color;
            _asyncPauseTime = asyncPauseTime;

            if (IsAsyncTransition)
                Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// A hidden top marker counts as canvas top 0 and a hidden bottom marker as windowHeight,
        /// so a connection with an off-screen end runs to the window edge. For example, a hidden
        /// top and a bottom marker at 120 give a height of 120.
        /// </summary>
        private double calculateConnectionLineHeight(RdiControlFlowMarker topMarker, RdiControlFlowMarker bottomMarker, double windowHeight)
        {
            var topMarkerTop = 0.0;
            var bottomMarkerTop = windowHeight;

            if (topMarker.Visibility == Visibility.Visible)
                topMarkerTop = Canvas.GetTop(topMarker);

            if (bottomMarker.Visibility == Visibility.Visible)
                bottomMarkerTop = Canvas.GetTop(bottomMarker);

            return bottomMarkerTop - topMarkerTop;
        }

        /// <summary>
        /// Sets the back-links, line indexes and link state, then builds the normal image and a
        /// specification for the highlight image. The horizontal and vertical extents come out
        /// relative to the upper-left marker.
        /// </summary>
        public void LinkMarkers(RdiControlFlowMarker origin, RdiControlFlowMarker destination, double windowHeight)
        {
            _origin = origin;
            _destination = destination;
            _windowHeight = windowHeight;
            _originLeft = origin.Left;
            _destinationLeft = destination.Left;
            
            origin.DestinationConnection = this;
            destination.OriginConnection = this;

            OriginLineIndex = origin.LineIndex;
            DestinationLineIndex = destination.LineIndex;
            LineIndex = Math.Min(origin.LineIndex, destination.LineIndex);

            double connectorWidth;
            double connectorHeight;
            bool goesRight;
            bool goesDown;

            LinkState newLinkState;

            // None means both ends are hidden, Partial means exactly one end is hidden, and Full
            // means both ends are visible.
            if (origin.Visibility == Visibility.Hidden && destination.Visibility == Visibility.Hidden)
                newLinkState = LinkState.None;
            else if(origin.Visibility == Visibility.Hidden || destination.Visibility == Visibility.Hidden)
                newLinkState = LinkState.Partial;
            else
                newLinkState = LinkState.Full;

            // If the link state has not changed, no rebuild is needed. Partial is the exception
            // and is always rebuilt, because its length depends on window height and on the
            // visible marker. MapIndexes sets Invalid first to force a rebuild.
            if (_linkState == newLinkState && newLinkState != LinkState.Partial)
                return;

            // An open popup is positioned for the old geometry, so it is closed.
            if (_popup != null)
            {
                _popup.Close();
                _popup = null;
            }

            var originLeft = origin.Left;
            var destinationLeft = destination.Left;

            // Near-equal columns are snapped together so the connector becomes a straight vertical
            // line. For example, with LineHeight 15 the threshold is 5, so origin 100 and
            // destination 103 snap together. The estimated side moves; if the origin is not an
            // estimate, the destination takes the value 100.
            if (originLeft != destinationLeft && Math.Abs(origin.Left - destination.Left) <= _renderingSystem.LineHeight/3)
            {
                if (origin.LeftPositionIsEstimate)
                    originLeft = destination.Left;
                else
                    destinationLeft = origin.Left;
            }

            // The image's left edge sits on the center of the leftmost marker, and its width is
            // the horizontal gap between the markers.
            if (originLeft <= destinationLeft) 
            {   
                Left = originLeft + origin.CenterX;
                connectorWidth = destinationLeft - originLeft;
                goesRight = true;
            }
            else
            {
                Left = destinationLeft + destination.CenterX;
                connectorWidth = originLeft - destinationLeft;
                goesRight = false;
            }

            if (origin.LineIndex <= destination.LineIndex)
            {
                connectorHeight = calculateConnectionLineHeight(origin, destination, windowHeight);
                goesDown = true;
            }
            else
            {
                connectorHeight = calculateConnectionLineHeight(destination, origin, windowHeight);
                goesDown = false;
            }

            // Half a line down, so that the connector meets the middle of the text line and not
            // its top.
            VerticalOffset = _renderingSystem.LineHeight/2;

            if (origin.Visibility == Visibility.Hidden)
                connectorHeight += VerticalOffset;

            // Async transitions are drawn two pixels thick, other transitions one pixel.
            var lineThickness = IsAsyncTransition ? 2 : 1;
            
            var drawingSpecification = new RdiControlFlowDrawingSpecification(connectorWidth, connectorHeight, _renderingSystem.LineHeight, lineThickness, _color, goesRight, goesDown);
            // This specification has the same geometry but uses the mouse-over color. The cached
            // highlight image is cleared so that it gets rebuilt from the new specification.
            _highlightDrawingSpecification = new RdiControlFlowDrawingSpecification(connectorWidth, connectorHeight, _renderingSystem.LineHeight, lineThickness, _renderingSystem.MouseOverColor, goesRight, goesDown);
            _highlightDrawing = null;

            // Returns null when both extents are zero. _normalDrawing then becomes null, which
            // turns SetHighlightState into a no-op.
            var drawing = RdiControlFlowDrawingFactory.GetDrawing(drawingSpecification);

            if (drawing != null)
            {
                Source = drawing.Image;
                // Geometry can extend left of or above its origin, because upward connectors loop
                // out to negative x. DrawingImage crops to the bounds, so the bounds' offsets
                // shift the image back into place.
                Left += drawing.OffsetX;
                VerticalOffset += drawing.OffsetY;
            }

            _normalDrawing = drawing;
            _linkState = newLinkState;
        }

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
        /// Switches Source between the normal image and the lazily built highlight image.
        /// </summary>
        public void SetHighlightState(bool isHighlighted)
        {
            if (_normalDrawing == null)
                return;

            if (isHighlighted)
                Source = HighlightDrawing?.Image;
            else
                Source = _normalDrawing?.Image;
        }

        /// <summary>
        /// Converts the stored document position into canvas coordinates and hides the connection
        /// when neither end line is visible, when an index is negative, or when the position
        /// scrolls off to the left.
        /// </summary>
        public void AlignWithViewport()
        {
            Measure(new Size(double.MaxValue, double.MaxValue));
            var originLineIsVisible = _renderingSystem.LineIndexIsVisible(OriginLineIndex);
            var destinationLineIsVisible = _renderingSystem.LineIndexIsVisible(DestinationLineIndex);

            if ((!originLineIsVisible && !destinationLineIsVisible) || OriginLineIndex < 0 || DestinationLineIndex < 0)
            {
                Visibility = Visibility.Hidden;

                return;
            }

            // Left is stored in document coordinates, and subtracting ViewportLeft gives the
            // canvas x.
            var left = Left - _renderingSystem.ViewportLeft;
            
            if (left < 0 || double.IsInfinity(left))
            {
                Visibility = Visibility.Hidden;

                return;
            }

            // The top comes from the upper of the two lines, plus the half-line and drawing
            // offsets stored in VerticalOffset.
            var verticalOffset = _renderingSystem.ConvertLineIndexToCanvasVerticalOffset(LineIndex);
            var top = (verticalOffset == double.NaN ? 0 : verticalOffset) + VerticalOffset;

            if (double.IsInfinity(top))
            {
                Visibility = Visibility.Hidden;

                return;
            }

            Canvas.SetTop(this, top);
            Canvas.SetLeft(this, left);
            Panel.SetZIndex(this, ZIndex);

            if (VisibleByDefault)
                Visibility = Visibility.Visible;
            else
                Visibility = Visibility.Hidden;
        }

        public double Left { get; set; }

        public int LineIndex { get; set; }

        public int OriginLineIndex { get; set; }

        public int DestinationLineIndex { get; set; }

        public bool VisibleByDefault => true;

        public bool IsAsyncTransition => _asyncPauseTime.HasValue;

        public int ZIndex => 4;

        public double VerticalOffset { get; private set; }

        /// <summary>
        /// Moves all three line indexes through the edit map. It relinks only when the span between
        /// the ends changed or a marker moved horizontally; a uniform shift only moves the
        /// connection.
        /// </summary>
        public void MapIndexes(DocumentLineMap map, DocumentLineColumnMap columnMap)
        {
            if (_origin == null || _destination == null)
                return;

            var originalDistance = DestinationLineIndex - OriginLineIndex;

            LineIndex = map.GetUpdatedLineForLine(LineIndex);
            OriginLineIndex = map.GetUpdatedLineForLine(OriginLineIndex);
            DestinationLineIndex = map.GetUpdatedLineForLine(DestinationLineIndex);
            
            var newDistance = DestinationLineIndex - OriginLineIndex;

            // Setting Invalid first ensures LinkMarkers gets past its unchanged-state early
            // return.
            if (newDistance != originalDistance || _origin.Left != _originLeft || _destination.Left != _destinationLeft)
            {
                _linkState = LinkState.Invalid;
                LinkMarkers(_origin, _destination, _windowHeight);
            }
        }

        /// <summary>
        /// Runs under ErrorHandler so that an exception in the popup code does not escape the WPF
        /// input event.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                base.OnMouseEnter(e);

                if (IsAsyncTransition)
                    SetPopupStatus(true);
            });
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                base.OnMouseLeave(e);
                
                if (IsAsyncTransition)
                    SetPopupStatus(false);
            });
        }

        /// <summary>
        /// Closes a popup only if one is open and creates one only if none exists, so repeated
        /// calls change nothing. Creation reads _asyncPauseTime.Value, so only an async transition
        /// can show the popup.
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
                _popup = new RdiControlFlowConnectionPopup(_renderingSystem, _asyncPauseTime.Value);
                // The popup is placed 20 pixels right of and 10 pixels below the connection's
                // canvas position.
                Canvas.SetLeft(_popup, Canvas.GetLeft(this) + 20);
                Canvas.SetTop(_popup, Canvas.GetTop(this) + 10);
                // The very high z-index keeps the popup above other overlay content.
                Panel.SetZIndex(_popup, 999999);
            }
        }

        public override string ToString()
        {
            return OriginLineIndex + " - " + DestinationLineIndex;
        }

        /// <summary>
        /// Invalid is set only by MapIndexes, to force the next LinkMarkers call to rebuild.
        /// </summary>
        private enum LinkState
        {
            None,
            Full,
            Partial,
            Invalid,
        }
    }
}
