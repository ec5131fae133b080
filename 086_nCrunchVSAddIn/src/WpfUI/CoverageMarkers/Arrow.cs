/*
 * Draws a right-pointing chevron coverage marker: two strokes from the left top and left bottom
 * meet at a tip on the right. The strokes use the specification's colour, and scope brackets are
 * added.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public partial class Arrow : IMarkerStyle
    {
        public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
        {
            var arrowColour = new SolidColorBrush(specification.Color);
            arrowColour.Freeze();

            // For BoundaryHeight 20: width 9, tip height floor(4.5) = 4, so the strokes run from
            // (0,0) and (0,9) to (9,4).
            var arrowWidth = specification.BoundaryHeight*0.45;
            var height = (int)Math.Floor(arrowWidth * 0.5);
            var points = new GeometryGroup();
            points.Children.Add(new LineGeometry(new Point(0, 0), new Point(arrowWidth, height)));
            points.Children.Add(new LineGeometry(new Point(0, arrowWidth), new Point(arrowWidth, height)));
            points.Freeze();

            var outline = new Pen(arrowColour, 3);
            outline.Freeze();

            var shape = new GeometryDrawing(arrowColour, outline, points);
            shape.Freeze();

            var image = new DrawingGroup();
            image.Children.Add(shape);
            ScopeDrawingHelper.DrawScopeBrackets(specification, image);
            image.Freeze();
            // For that example the top margin is 20/2 − 9×0.7 = 3.7.
            return new MarkerDrawing(image, 0, specification.BoundaryHeight / 2d - (arrowWidth) * 0.7);
        }
    }
}
