/*
 * Draws an X-shaped coverage marker from two diagonal strokes 3 units thick in the specification's
 * colour, plus scope brackets.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public partial class Cross : IMarkerStyle
    {
        public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
        {
            var colour = new SolidColorBrush(specification.Color);
            colour.Freeze();

            // For BoundaryHeight 20 the size is floor(9) = 9, so the diagonals span a 9×9 square.
            var crossSize = (int)Math.Floor(specification.BoundaryHeight * 0.45);
            var points = new GeometryGroup();
            points.Children.Add(new LineGeometry(new Point(0, 0), new Point(crossSize, crossSize)));
            points.Children.Add(new LineGeometry(new Point(crossSize, 0), new Point(0, crossSize)));
            points.Freeze();

            var outline = new Pen(colour, 3);
            outline.Freeze();

            var shape = new GeometryDrawing(colour, outline, points);
            shape.Freeze();

            var image = new DrawingGroup();
            image.Children.Add(shape);
            ScopeDrawingHelper.DrawScopeBrackets(specification, image);
            image.Freeze();

            // For that example the top margin is 20/2 − 9×0.7 = 3.7, moving the cross down toward
            // the middle of the line.
            return new MarkerDrawing(image, 0, specification.BoundaryHeight / 2d - (crossSize) * 0.7);
        }
    }
}
