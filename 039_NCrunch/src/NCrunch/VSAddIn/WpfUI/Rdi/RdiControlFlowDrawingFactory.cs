/*
 * Builds the arrow images for control-flow connections and caches them. GetDrawing takes a
 * specification of lengths, direction, thickness and colour. It draws one of four route shapes
 * from line segments and a triangular head in a GeometryGroup, then wraps the frozen result in a
 * DrawingImage. It returns the image together with the top-left of its bounds so that callers can
 * line it up. A static dictionary keyed by the specification lets equal requests share one
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using nCrunch.Common.Containers;
using nCrunch.Core;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public static class RdiControlFlowDrawingFactory
    {
        /// <summary>
        /// Half the base width and the length of the arrowhead triangle, in device-independent
        /// units.
        /// </summary>
        private const double ArrowWidth = 2.0;
        private const double ArrowLength = 4.0;

        private enum ArrowDirection
        {
            Left,
            Right,
            Up,
            Down
        }

        /// <summary>
        /// Returns a closed triangle whose tip is at (offsetX, offsetY), with its base ArrowLength
        /// behind the tip and ArrowWidth to each side. Example: Right at (10, 5) gives the corners
        /// (10, 5), (6, 3) and (6, 7).
        /// </summary>
        private static StreamGeometry drawArrow(
            ArrowDirection direction,
            double offsetX,
            double offsetY)
        {
            Point p1 = new Point(0, 0);
            Point p2, p3;

            switch (direction)
            {
                case ArrowDirection.Left:
                    p2 = new Point(ArrowLength, -ArrowWidth);
                    p3 = new Point(ArrowLength, ArrowWidth);
                    break;
                case ArrowDirection.Right:
                    p2 = new Point(-ArrowLength, -ArrowWidth);
                    p3 = new Point(-ArrowLength, ArrowWidth);
                    break;
                case ArrowDirection.Down:
                    p2 = new Point(-ArrowWidth, -ArrowLength);
                    p3 = new Point(ArrowWidth, -ArrowLength);
                    break;
                case ArrowDirection.Up:
                    p2 = new Point(-ArrowWidth, ArrowLength);
                    p3 = new Point(ArrowWidth, ArrowLength);
                    break;
                default:
                    throw new NotSupportedException(direction.ToString());
            }

            p1.X += offsetX;
            p1.Y += offsetY;

            p2.X += offsetX;
            p2.Y += offsetY;

            p3.X += offsetX;
            p3.Y += offsetY;

            var streamGeometry = new StreamGeometry();
            using (StreamGeometryContext geometryContext = streamGeometry.Open())
            {
                // The figure is filled and closed, so the GeometryDrawing brush paints a solid
                // head.
                geometryContext.BeginFigure(p1, true, true);
                geometryContext.LineTo(p2, true, false);
                geometryContext.LineTo(p3, true, false);
            }
            
            return streamGeometry;
        }

        /// <summary>
        /// Returns null when the specification has zero length in both directions; that result is
        /// not cached. Otherwise it returns the cached drawing or builds, freezes and stores a new
        /// one.
        /// </summary>
        public static RdiControlFlowDrawing GetDrawing(RdiControlFlowDrawingSpecification specification)
        {
            if (specification.VerticalLength == 0 && specification.HorizontalLength == 0)
                return null;

            // A non-null cache hit is returned as it is, so callers share image instances.
            var previouslyCreatedDrawing = _cachedDrawing.TryGet(specification);

            if (previouslyCreatedDrawing != null)
                return previouslyCreatedDrawing;

            var brush = new SolidColorBrush(specification.Color.ToWpfColor());
            // Freezing makes the brush immutable so it can be shared by every cached drawing.
            brush.Freeze();

            var group = new GeometryGroup();

            // Both values are a third of the line height; arrowShift pulls an arrowhead back from
            // an end, and offsetForArrowShift sets the size of corner bends.
            var arrowShift = specification.LineHeight/3.0;
            var offsetForArrowShift = specification.LineHeight/3.0;

            if (specification.GoesRight)
            {
                if (specification.GoesDown)
                {
                    if (specification.VerticalLength > 0 && specification.HorizontalLength == 0)
                    {
                        // Straight downward case: a vertical line with a downward head a third of
                        // a line above the bottom.
                        group.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, specification.VerticalLength)));
                        group.Children.Add(drawArrow(ArrowDirection.Down, 0, specification.VerticalLength - arrowShift));
                    }
                    else if (specification.HorizontalLength > 0 && specification.VerticalLength > 0)
                    {
                        // Down-right route, using LineHeight 15, H 60 and V 45 (offset 5) as the
                        // example. The line goes down to (0, 40), then right to (55, 40), then
                        // bends diagonally to (60, 45). A right-pointing head sits with its tip at
                        // (50, 40).
                        group.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, specification.VerticalLength - offsetForArrowShift)));
                        group.Children.Add(new LineGeometry(new Point(0, specification.VerticalLength - offsetForArrowShift), new Point(specification.HorizontalLength - offsetForArrowShift, specification.VerticalLength - offsetForArrowShift)));
                        group.Children.Add(new LineGeometry(new Point(0, specification.VerticalLength - offsetForArrowShift), new Point(specification.HorizontalLength - offsetForArrowShift, specification.VerticalLength - offsetForArrowShift)));
                        group.Children.Add(new LineGeometry(new Point(specification.HorizontalLength - offsetForArrowShift, specification.VerticalLength - offsetForArrowShift), new Point(specification.HorizontalLength, specification.VerticalLength)));
                        group.Children.Add(drawArrow(ArrowDirection.Right, specification.HorizontalLength - offsetForArrowShift - arrowShift, specification.VerticalLength - offsetForArrowShift));
                    }
                }
                else
                {
                    if (specification.VerticalLength > 0)
                    {
                        // Right and up: the origin is at the bottom. The route bends from (0, V)
                        // out to the left, runs one line height left of the origin, climbs to the
                        // top row and runs right to the destination, with a head pointing right
                        // near H.
                        var vPadding = specification.LineHeight;
                        group.Children.Add(new LineGeometry(new Point(-offsetForArrowShift, specification.VerticalLength + offsetForArrowShift), new Point(0, specification.VerticalLength)));
                        group.Children.Add(new LineGeometry(new Point(-vPadding, specification.VerticalLength + offsetForArrowShift), new Point(-offsetForArrowShift, specification.VerticalLength + offsetForArrowShift)));
                        group.Children.Add(new LineGeometry(new Point(-vPadding, specification.VerticalLength + offsetForArrowShift), new Point(-vPadding, 0)));
                        group.Children.Add(new LineGeometry(new Point(-vPadding, 0), new Point(specification.HorizontalLength, 0)));
                        group.Children.Add(drawArrow(ArrowDirection.Right, specification.HorizontalLength - arrowShift, 0));
                    }
                }
            }
            else
            {
                if (specification.GoesDown)
                {
                    // Left and down, same as the straight downward case when both ends share a
                    // column.
                    if (specification.VerticalLength > 0 && specification.HorizontalLength == 0)
                    {
                        group.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, specification.VerticalLength)));
                        group.Children.Add(drawArrow(ArrowDirection.Down, 0, specification.VerticalLength - arrowShift));
                    }
                    else if (specification.HorizontalLength > 0 && specification.VerticalLength > 0)
                    {
                        // Left and down with sideways travel: the origin sits at (H, 0). The route
                        // bends down-left, runs left along a third of a line, then down to (0, V),
                        // with a downward head at the bottom.
                        group.Children.Add(new LineGeometry(new Point(0, offsetForArrowShift), new Point(0, specification.VerticalLength)));
                        group.Children.Add(new LineGeometry(new Point(0, offsetForArrowShift), new Point(specification.HorizontalLength - offsetForArrowShift, offsetForArrowShift)));
                        group.Children.Add(new LineGeometry(new Point(specification.HorizontalLength - offsetForArrowShift, offsetForArrowShift), new Point(specification.HorizontalLength, 0)));
                        group.Children.Add(drawArrow(ArrowDirection.Down, 0, specification.VerticalLength - arrowShift));
                    }
                }
                else
                {
                    if (specification.VerticalLength > 0)
                    {
                        // Left and up: the origin is at the bottom right (H, V). The route bends
                        // down-left, runs left past the anchor by one line height, climbs to the
                        // top row and turns right into the destination at (0, 0).
                        var vPadding = specification.LineHeight;
                        group.Children.Add(new LineGeometry (new Point(specification.HorizontalLength - offsetForArrowShift, specification.VerticalLength + offsetForArrowShift), new Point(specification.HorizontalLength, specification.VerticalLength)));
                        group.Children.Add(new LineGeometry(new Point (-vPadding, specification.VerticalLength + offsetForArrowShift), new Point(specification.HorizontalLength - offsetForArrowShift, specification.VerticalLength + offsetForArrowShift)));
                        group.Children.Add(new LineGeometry (new Point(-vPadding, specification.VerticalLength + offsetForArrowShift), new Point(-vPadding, 0)));
                        group.Children.Add(new LineGeometry (new Point (-vPadding, 0), new Point (0, 0)));
                        group.Children.Add(drawArrow(ArrowDirection.Right, offsetForArrowShift - arrowShift, 0));

                    }
                }
            }

            // Frozen geometry, pens and drawings are immutable and can be reused across
            // connections and renders.
            group.Freeze();

            var pen = new Pen(brush, specification.LineThickness);
            pen.Freeze();

            // The brush fills the closed arrowheads (line segments have no area) and also colours
            // the pen that strokes every segment.
            var drawing = new GeometryDrawing(brush, pen, group);
            drawing.Freeze();

            var drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(drawing);
            drawingGroup.Freeze();

            var image = new DrawingImage(drawingGroup);

            // The bounds can start at negative coordinates, because the routes extend left of the
            // origin or above it; these offsets go back to the connection, which adds them to its
            // position.
            return _cachedDrawing[specification] = new RdiControlFlowDrawing(image, drawingGroup.Bounds.Left, drawingGroup.Bounds.Top);
        }

        /// <summary>
        /// Shared by every connection for the life of the process, keyed by the value equality of
        /// the specification.
        /// </summary>
        private static Dictionary<RdiControlFlowDrawingSpecification, RdiControlFlowDrawing> _cachedDrawing =
            new Dictionary<RdiControlFlowDrawingSpecification, RdiControlFlowDrawing>();
    }

    /// <summary>
    /// An image plus the top-left corner of its geometry bounds, relative to the arrow's start
    /// point.
    /// </summary>
    public class RdiControlFlowDrawing
    {
        public RdiControlFlowDrawing(DrawingImage image, double offsetX, double offsetY)
        {
            Image = image;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        public DrawingImage Image { get; }

        public double OffsetX { get; }

        public double OffsetY { get; }
    }
    
    /// <summary>
    /// An immutable value used as the cache key, so its equality and hash decide when drawings are
    /// shared.
    /// </summary>
    public struct RdiControlFlowDrawingSpecification
    {
        public RdiControlFlowDrawingSpecification(
            double horizontalLength,
            double verticalLength,
            double lineHeight,
            double lineThickness,
            LightweightColor color,
            bool goesForward,
            bool goesDown)
        {
            VerticalLength = verticalLength;
            HorizontalLength = horizontalLength;
            Color = color;
            // The constructor's goesForward flag is stored as GoesRight.
            GoesRight = goesForward;
            GoesDown = goesDown;
            LineHeight = lineHeight;
            LineThickness = lineThickness;
        }

        public double VerticalLength { get; }
        public double HorizontalLength { get; }
        public double LineHeight { get; }
        public double LineThickness { get; }
        public LightweightColor Color { get; }
        public bool GoesRight { get; }
        public bool GoesDown { get; }

        /// <summary>
        /// Compares the members one by one; a boxed specification of another type, or null, is
        /// never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is RdiControlFlowDrawingSpecification)
            {
                var other = (RdiControlFlowDrawingSpecification) obj;

                return VerticalLength == other.VerticalLength &&
                       HorizontalLength == other.HorizontalLength &&
                       LineThickness == other.LineThickness &&
                       Color == other.Color &&
                       GoesRight == other.GoesRight &&
                       GoesDown == other.GoesDown;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Combines the same members that Equals compares, so equal specifications hash the
            // same; unchecked lets the multiply-add wrap on overflow instead of throwing.
            unchecked
            {
                var hashCode = 238180636;
                hashCode = hashCode * -1521134295 + VerticalLength.GetHashCode();
                hashCode = hashCode * -1521134295 + HorizontalLength.GetHashCode();
                hashCode = hashCode * -1521134295 + LineThickness.GetHashCode();
                hashCode = hashCode * -1521134295 + Color.GetHashCode();
                hashCode = hashCode * -1521134295 + GoesRight.GetHashCode();
                hashCode = hashCode * -1521134295 + GoesDown.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Delegates to Equals so that == and the dictionary agree on when two specifications
        /// match.
        /// </summary>
        public static bool operator ==(RdiControlFlowDrawingSpecification left, RdiControlFlowDrawingSpecification right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(RdiControlFlowDrawingSpecification left, RdiControlFlowDrawingSpecification right)
        {
            return !(left == right);
        }
    }
}
