/*
 * Draws a line marker as a 2-unit primary-colour line at x = 0 spanning the full boundary height.
 * A secondary-colour segment from 15 to 70 percent of the height is drawn over it, followed by any
 * scope brackets.
 */
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class VerticalLine : IMarkerStyle
    {
        public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
        {
            var solidColorBrush = new SolidColorBrush(specification.Color);
            solidColorBrush.Freeze();
            var solidColorBrush2 = new SolidColorBrush(specification.SecondaryColor);
            solidColorBrush2.Freeze();
            var geometry = new LineGeometry(new Point(0.0, 0.0), new Point(0.0, specification.BoundaryHeight));
            // For a height of 20, the overlay runs from y = 3 to y = 14, so it is not centred on
            // the full line.
            var geometry2 = new LineGeometry(new Point(0.0, specification.BoundaryHeight*0.15), new Point(0.0, specification.BoundaryHeight*0.7));
            var pen = new Pen(solidColorBrush, 2.0);
            pen.Freeze();
            var geometryDrawing = new GeometryDrawing(solidColorBrush, pen, geometry);
            geometryDrawing.Freeze();
            var pen2 = new Pen(solidColorBrush2, 2.0);
            pen2.Freeze();
            var geometryDrawing2 = new GeometryDrawing(solidColorBrush2, pen2, geometry2);
            geometryDrawing2.Freeze();
            var drawingGroup = new System.Windows.Media.DrawingGroup();
            drawingGroup.Children.Add(geometryDrawing);
            drawingGroup.Children.Add(geometryDrawing2);
            // Brackets are added before the group is frozen, because a frozen group cannot take
            // more children.
            ScopeDrawingHelper.DrawScopeBrackets(specification, drawingGroup);
            drawingGroup.Freeze();
            // The second argument is 22.5 percent of the height, for example 4.5 for a height of
            // 20.
            return new MarkerDrawing(drawingGroup, specification.BoundaryHeight*0.45/2, 0.0);
        }
    }
}
