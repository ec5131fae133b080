/*
 * Draws an unfilled circle crossed by a single diagonal stroke from top-left to bottom-right, in
 * the specification's colour, plus scope brackets.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public partial class CrossedCircle : IMarkerStyle
    {
        public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
        {
            // Fraction of the diameter left clear at each end of the diagonal stroke.
            const double crossMarginRatio = 0.1;

            // For BoundaryHeight 20 the diameter is 14 and the stroke runs from (1.4,1.4) to
            // (12.6,12.6).
            var diameter = (int)Math.Floor(specification.BoundaryHeight * 0.7);

            var colour = new SolidColorBrush(specification.Color);
            colour.Freeze();

            var geometry = new GeometryGroup();

            var circle = new EllipseGeometry(new Rect(0, 0, diameter, diameter));

            var crossStart = crossMarginRatio*diameter;
            var crossEnd = (1 - crossMarginRatio)*diameter;
            geometry.Children.Add(circle);
            geometry.Children.Add(new LineGeometry(new Point(crossStart, crossStart), new Point(crossEnd, crossEnd)));
            geometry.Freeze();

            var outline = new Pen(colour, 2);
            outline.Freeze();

            // The null brush leaves the circle hollow, so only the 2-unit outline is drawn.
            GeometryDrawing shape = new GeometryDrawing(null, outline, geometry);
            shape.Freeze();

            var image = new DrawingGroup();
            image.Children.Add(shape);
            ScopeDrawingHelper.DrawScopeBrackets(specification, image);
            image.Freeze();
            return new MarkerDrawing(image, 0, 0);
        }
    }
}
