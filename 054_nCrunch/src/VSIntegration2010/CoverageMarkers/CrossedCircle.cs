/*
 * Builds an unfilled circle outline with one diagonal stroke from top-left to bottom-right, both
 * drawn with a 2-unit pen in the specification's colour as a single frozen geometry group.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
  public class CrossedCircle : IMarkerStyle
  {
    public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
    {
      var markerWidth = (int) Math.Floor(specification.BoundaryHeight*0.7);

      var brush = new SolidColorBrush(specification.Color);
      brush.Freeze();

      var crossGeometry = new GeometryGroup();

      var circleGeometry = new EllipseGeometry(new Rect(0, 0, markerWidth, markerWidth));
      // The diagonal is inset by 10% of the diameter at each end: a height of 20 gives a diameter
      // of 14 and a line from (1.4, 1.4) to (12.6, 12.6).
      var offset = markerWidth*0.1;
      var markerSize = markerWidth*0.9;
      crossGeometry.Children.Add(circleGeometry);
      crossGeometry.Children.Add(new LineGeometry(new Point(offset, offset), new Point(markerSize, markerSize)));

      crossGeometry.Freeze();

      var pen = new Pen(brush, 2);
      pen.Freeze();


      // A null fill leaves the circle hollow, so only the outline and diagonal are painted.
      var geometryDrawing = new GeometryDrawing(null, pen, crossGeometry);
      geometryDrawing.Freeze();

      return new MarkerDrawing(geometryDrawing, 0, 0);
    }
  }
}
