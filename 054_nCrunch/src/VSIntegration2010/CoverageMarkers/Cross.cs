/*
 * Builds an X-shaped marker from two diagonal lines, drawn in the specification's colour with a
 * 3-unit pen and pushed down to sit near the middle of the boundary height.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
  public class Cross : IMarkerStyle
  {
    public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
    {
      var brush = new SolidColorBrush(specification.Color);
      brush.Freeze();

      // The cross spans 45% of the boundary height, floored: a height of 20 gives a 9 by 9 cross.
      var markerWidth = (int)Math.Floor(specification.BoundaryHeight * 0.45);
      var crossGeometry = new GeometryGroup();
      crossGeometry.Children.Add(new LineGeometry(new Point(0, 0), new Point(markerWidth, markerWidth)));
      crossGeometry.Children.Add(new LineGeometry(new Point(markerWidth, 0), new Point(0, markerWidth)));
      crossGeometry.Freeze();

      var pen = new Pen(brush, 3);
      pen.Freeze();

      var geometryDrawing = new GeometryDrawing(brush, pen, crossGeometry);
      geometryDrawing.Freeze();

      // The vertical offset is half the height less 0.7 of the cross width; a height of 20 and a
      // width of 9 give 10 - 6.3 = 3.7.
      return new MarkerDrawing(geometryDrawing, 0, specification.BoundaryHeight/2 - markerWidth*0.7);
    }
  }
}
