/*
 * Builds a vertical bar marker: a full-height line in the primary colour with a shorter line in
 * the secondary colour over its upper part, both with 2-unit pens.
 */
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
  public class VerticalLine : IMarkerStyle
  {
    public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
    {
      var brush = new SolidColorBrush(specification.Color);
      brush.Freeze();

      var geometry = new LineGeometry(new Point(0, 0), new Point(0, specification.BoundaryHeight));
      var pen = new Pen(brush, 2);
      pen.Freeze();

      var outerDrawing = new GeometryDrawing(brush, pen, geometry);
      outerDrawing.Freeze();

      var secondaryBrush = new SolidColorBrush(specification.SecondaryColor);
      secondaryBrush.Freeze();

      // The inner line runs from 15% to 70% of the height: a height of 20 gives y = 3 to 14.
      var secondaryGeometry = new LineGeometry(new Point(0, specification.BoundaryHeight * 0.15), new Point(0, specification.BoundaryHeight*0.7));
      var secondaryPen = new Pen(secondaryBrush, 2);
      secondaryPen.Freeze();

      var secondaryDrawing = new GeometryDrawing(secondaryBrush, secondaryPen, secondaryGeometry);
      secondaryDrawing.Freeze();

      // The full line is added first, so the secondary segment paints on top of it.
      var drawingGroup = new DrawingGroup();
      drawingGroup.Children.Add(outerDrawing);
      drawingGroup.Children.Add(secondaryDrawing);
      drawingGroup.Freeze();


      // 0.45 times the height halved, for example 4.5 for a height of 20.
      return new MarkerDrawing(drawingGroup, specification.BoundaryHeight*0.45/2, 0);
    }
  }
}
