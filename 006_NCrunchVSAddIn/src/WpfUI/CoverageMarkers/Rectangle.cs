/*
 * Draws a rectangle marker: an outer rectangle filled and stroked in the primary color, with a
 * smaller rectangle in the secondary color inside it, then any scope brackets.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class Rectangle : IMarkerStyle
    {
        public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
        {
            // At height 20 the outer rectangle is Floor(8) = 8 wide and Floor(12) = 12 tall. It is
            // centered vertically at y = 10 - 6 = 4 and starts 1.5 from the left.
            var size = (int)Math.Floor(specification.BoundaryHeight * 0.4);
            var fullSize = (int)Math.Floor(specification.BoundaryHeight * 0.6);
            var yPos = (specification.BoundaryHeight / 2) - (fullSize / 2d);


            var brush = new SolidColorBrush(specification.Color.ToWpfColor());
            brush.Freeze();

            var inset = specification.BoundaryHeight * 0.075;
            var outsideRectangle = new RectangleGeometry(new Rect(inset, yPos, size, fullSize));
            var svg2Brush = new SolidColorBrush(specification.SecondaryColor.ToWpfColor());
            brush.Freeze();
            // The inner rectangle keeps 70% of each side and is offset 15% inward, so it stays
            // centered: for 8 by 12 it is 5.6 by 8.4 at (2.7, 5.8).
            var insideRectangle = new RectangleGeometry(new Rect(inset + (size * 0.15), yPos + (fullSize * 0.15), size * 0.7, fullSize * 0.7));

            var pen = new Pen(brush, 0.6);
            pen.Freeze();
            var outsideSquare = new GeometryDrawing(brush, pen, outsideRectangle);
            outsideSquare.Freeze();

            var svg2Pen = new Pen(svg2Brush, 0.6);
            pen.Freeze();
            var insideSquare = new GeometryDrawing(svg2Brush, svg2Pen, insideRectangle);
            outsideSquare.Freeze();

            var rectangles = new DrawingGroup();
            // The inner rectangle is added second, so it paints over the outer one.
            rectangles.Children.Add(outsideSquare);
            rectangles.Children.Add(insideSquare);

            ScopeDrawingHelper.DrawScopeBrackets(specification, rectangles);

            rectangles.Freeze();

            return new MarkerDrawing(rectangles);
        }
    }
}
