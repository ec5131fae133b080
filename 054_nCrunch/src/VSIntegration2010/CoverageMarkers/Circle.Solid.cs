/*
 * Builds a solid filled circle marker in the specification's colour, stroked with a 2-unit pen.
 * Subclasses change only the diameter ratio through CircleWidth.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
  public class Circle : IMarkerStyle
  {
    public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
    {
      // The diameter is the boundary height times CircleWidth, floored to whole units: a height of
      // 20 with the default 0.7 gives 14.
      var markerWidth = (int)Math.Floor(specification.BoundaryHeight * CircleWidth);

      var brush = new SolidColorBrush(specification.Color);
      brush.Freeze();

      var geometry = new EllipseGeometry(new Rect(0, 0, markerWidth, markerWidth));
      var pen = new Pen(brush, 2);
      pen.Freeze();

      // The same brush fills and outlines the ellipse, so the circle shows as one solid colour.
      var geometryDrawing = new GeometryDrawing(brush, pen, geometry);
      geometryDrawing.Freeze();

      return new MarkerDrawing(geometryDrawing, 0, 0);
    }

    protected virtual double CircleWidth
    {
      get { return 0.7; }
    }
  }
}
