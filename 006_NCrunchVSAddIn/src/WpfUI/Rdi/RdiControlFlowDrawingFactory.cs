/*
 * Turns a connector specification into a frozen, cached DrawingImage made of line segments and
 * filled arrowhead triangles. The direction flags pick one of four layouts, and each layout is
 * drawn relative to the upper-left marker at (0, 0). The result carries the geometry's bounds
 * offsets, which the caller adds to its position so that cropping does not move the image.
 * Specifications with equal values share one cached drawing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public static class RdiControlFlowDrawingFactory
    {
        /// <summary>
        /// Arrowhead half-width and length, in device-independent units.
        /// </summary>
        private const double ArrowWidth = 2;
        private const double ArrowLength = 4;

        /// <summary>
        /// Builds a closed, filled triangle with its tip at (offsetX, offsetY) and its base
        /// ArrowLength behind the tip. For example, Down at (0, 50) has its tip at (0, 50) and its
        /// base corners at (-2, 46) and (2, 46).
        /// </summary>
        private static StreamGeometry drawArrow(ArrowDirection direction, double offsetX, double offsetY)
        {
            var point = new Point(0, 0);
            Point backPoint1;
            Point backPoint2;

            switch (direction)
            {
                case ArrowDirection.Left:
                    backPoint1 = new Point(ArrowLength, -ArrowWidth);
                    backPoint2 = new Point(ArrowLength, ArrowWidth);
                    break;
                case ArrowDirection.Right:
                    backPoint1 = new Point(-ArrowLength, -ArrowWidth);
                    backPoint2 = new Point(-ArrowLength, ArrowWidth);
                    break;
                case ArrowDirection.Down:
                    backPoint1 = new Point(-ArrowWidth, -ArrowLength);
                    backPoint2 = new Point(ArrowWidth, -ArrowLength);
                    break;
                case ArrowDirection.Up:
                    backPoint1 = new Point(-ArrowWidth, ArrowLength);
                    backPoint2 = new Point(ArrowWidth, ArrowLength);
                    break;
                default:
                    throw new NotSupportedException(direction.ToString());
            }

            point.X += offsetX;
            point.Y += offsetY;
            backPoint1.X += offsetX;
            backPoint1.Y += offsetY;
            backPoint2.X += offsetX;
            backPoint2.Y += offsetY;

            var streamGeometry = new StreamGeometry();
            
            using (var context = streamGeometry.Open())
            {
                // Both flags set to true make the figure filled and closed, so the fill brush
                // paints the triangle solid.
                context.BeginFigure(point, true, true);
                context.LineTo(backPoint1, true, false);
                context.LineTo(backPoint2, true, false);
            }
            
            return streamGeometry;
        }

        /// <summary>
        /// A static cache keyed by specification value. Entries are only added and never removed,
        /// and every connection shares the images in it.
        /// </summary>
        private static readonly Dictionary<RdiControlFlowDrawingSpecification, RdiControlFlowDrawing> _cachedDrawing = new();

        public static RdiControlFlowDrawing GetDrawing(RdiControlFlowDrawingSpecification specification)
        {
            // A connector with both extents zero has nothing to draw, so null is returned and the
            // image is not cached.
            if (specification.VerticalLength == 0 && specification.HorizontalLength == 0)
                return null;

            var cached = _cachedDrawing.TryGet(specification);

            if (cached != null)
                return cached;

            var brush = new SolidColorBrush(specification.Color.ToWpfColor());
            // Freezing makes each object read-only, so a cached drawing can be used by several
            // connections at once.
            brush.Freeze();

            var lineGeometry = new GeometryGroup();

            // A third of a line is the size of the bend at each corner. For example, a LineHeight
            // of 15 gives 5.
            var xOffset = specification.LineHeight/3;
            var yOffset = specification.LineHeight/3;
            
            if (specification.GoesRight)
            {
                if (specification.GoesDown)
                {
                    // The ends lie on one column, so the layout is a straight vertical line with a
                    // downward arrow ending at the bottom.
                    if (specification.VerticalLength > 0 && specification.HorizontalLength == 0)
                    {
                        lineGeometry.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, specification.VerticalLength)));
                        lineGeometry.Children.Add(drawArrow(ArrowDirection.Down, 0, specification.VerticalLength - yOffset));
                    }
                    else if (specification.HorizontalLength > 0 && specification.VerticalLength > 0)
                    {
                        // Goes down to a third of a line above the bottom, runs right, and ends
                        // with a short diagonal into the destination at (H, V). The arrow sits on
                        // the horizontal run.
                        lineGeometry.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, specification.VerticalLength - yOffset)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(0, specification.VerticalLength - yOffset), new Point(specification.HorizontalLength - xOffset, specification.VerticalLength - yOffset)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(0, specification.VerticalLength - yOffset), new Point(specification.HorizontalLength - xOffset, specification.VerticalLength - yOffset)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(specification.HorizontalLength - xOffset, specification.VerticalLength - yOffset), new Point(specification.HorizontalLength, specification.VerticalLength)));
                        lineGeometry.Children.Add(drawArrow(ArrowDirection.Right, specification.HorizontalLength - xOffset - xOffset, specification.VerticalLength - yOffset));
                    }
                }
                else
                {
                    if (specification.VerticalLength > 0)
                    {
                        // An upward connector starts at the origin (0, V) and cuts diagonally
                        // down-left. It then runs left to -LineHeight, climbs to the top, and runs
                        // right to the destination. The negative x makes Bounds.Left equal
                        // -LineHeight.
                        var xExtra = specification.LineHeight;
                        
                        lineGeometry.Children.Add(new LineGeometry(new Point(-xOffset,specification.VerticalLength + xOffset), new Point(0, specification.VerticalLength)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(-xExtra, specification.VerticalLength + xOffset), new Point(-xOffset, specification.VerticalLength + xOffset)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(-xExtra, specification.VerticalLength + xOffset), new Point(-xExtra, 0)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(-xExtra, 0), new Point(specification.HorizontalLength, 0)));
                        lineGeometry.Children.Add(drawArrow(ArrowDirection.Right, specification.HorizontalLength - xOffset, 0));
                    }
                }
            }
            else
            {
                if (specification.GoesDown)
                {
                    if (specification.VerticalLength > 0 && specification.HorizontalLength == 0)
                    {
                        lineGeometry.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, specification.VerticalLength)));
                        lineGeometry.Children.Add(drawArrow(ArrowDirection.Down, 0, specification.VerticalLength - yOffset));
                    }
                    else if (specification.HorizontalLength > 0 && specification.VerticalLength > 0)
                    {
                        // The destination is left of the origin, so the layout starts at the
                        // origin (H, 0). It cuts diagonally down to y = LineHeight/3, runs left to
                        // x = 0, and ends with a downward arrow.
                        lineGeometry.Children.Add(new LineGeometry(new Point(0, yOffset), new Point(0, specification.VerticalLength)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(0, yOffset), new Point(specification.HorizontalLength - xOffset, yOffset)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(specification.HorizontalLength - xOffset, yOffset), new Point(specification.HorizontalLength, 0)));
                        lineGeometry.Children.Add(drawArrow(ArrowDirection.Down, 0, specification.VerticalLength - yOffset));
                    }
                }
                else
                {
                    if (specification.VerticalLength > 0)
                    {
                        var xExtra = specification.LineHeight;

                        // A leftward upward loop. It starts at the origin (H, V), drops
                        // diagonally, runs left past the destination to -LineHeight, climbs, and
                        // comes back right into the destination at (0, 0).
                        lineGeometry.Children.Add(new LineGeometry(new Point(specification.HorizontalLength - xOffset, specification.VerticalLength + xOffset), new Point(specification.HorizontalLength, specification.VerticalLength)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(-xExtra, specification.VerticalLength + xOffset), new Point(specification.HorizontalLength - xOffset, specification.VerticalLength + xOffset)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(-xExtra, specification.VerticalLength + xOffset), new Point(-xExtra, 0)));
                        lineGeometry.Children.Add(new LineGeometry(new Point(-xExtra, 0), new Point(0, 0)));
                        lineGeometry.Children.Add(drawArrow(ArrowDirection.Right, xOffset - xOffset, 0));
                    }
                }
            }

            lineGeometry.Freeze();

            var pen = new Pen(brush, specification.LineThickness);
            pen.Freeze();

            // One brush serves as both fill and stroke. Only the closed arrow triangles have an
            // area, so only they get filled.
            var drawing = new GeometryDrawing(brush, pen, lineGeometry);

            drawing.Freeze();

            var group = new DrawingGroup();
            group.Children.Add(drawing);
            group.Freeze();

            var image = new DrawingImage(group);

            // The group bounds give the offsets the caller needs, because DrawingImage trims the
            // image to them.
            return _cachedDrawing[specification] = new RdiControlFlowDrawing(image, group.Bounds.Left, group.Bounds.Top);
        }

        private enum ArrowDirection
        {
            Left,
            Right,
            Up,
            Down
        }
    }

    /// <summary>
    /// An immutable result of the factory: the image plus the position of the geometry's bounds
    /// relative to its drawing origin.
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
}
