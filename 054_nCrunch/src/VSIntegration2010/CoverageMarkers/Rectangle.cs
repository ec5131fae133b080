/*
 * Builds a hollow-looking rectangle marker: an outer rectangle in the primary colour with a
 * smaller inner rectangle in the secondary colour over it, centred vertically in the boundary.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
  public class Rectangle : IMarkerStyle
  {
    public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
    {
      // The sizes are floored fractions of the boundary height: a height of 20 gives a width of 8,
      // a height of 12, and a vertical offset of 10 - 6 = 4.
      var markerWidth = (int)Math.Floor(specification.BoundaryHeight * 0.4);
      var markerHeight = (int)Math.Floor(specification.BoundaryHeight * 0.6);
      var markerYOffset = specification.BoundaryHeight / 2 - markerHeight / 2d;

      var outerBrush = new SolidColorBrush(specification.Color);
      outerBrush.Freeze();

      var outerGeometry = new RectangleGeometry(new Rect(0, markerYOffset, markerWidth, markerHeight));

      var innerBrush = new SolidColorBrush(specification.SecondaryColor);
      outerBrush.Freeze();

      // The inner rectangle is inset by 15% on each side and sized at 70%: for 8 by 12 at y=4, it
      // is at (1.2, 5.8) and measures 5.6 by 8.4.
      var innerGeometry = new RectangleGeometry(new Rect(markerWidth*0.15, markerYOffset + markerHeight*0.15, markerWidth*0.7, markerHeight*0.7));

      var outerPen = new Pen(outerBrush, 0.6);
      outerPen.Freeze();

      var outerDrawing = new GeometryDrawing(outerBrush, outerPen, outerGeometry);
      outerDrawing.Freeze();

      var innerPen = new Pen(innerBrush, 0.6);
      outerPen.Freeze();

      var secondaryDrawing = new GeometryDrawing(innerBrush, innerPen, innerGeometry);
      outerDrawing.Freeze();



      // The outer drawing is added first, so the inner one paints over it.
      var drawingGroup = new DrawingGroup();
      drawingGroup.Children.Add(outerDrawing);
      drawingGroup.Children.Add(secondaryDrawing);
      drawingGroup.Freeze();


      // The first number is 7.5% of the boundary height, 1.5 for a height of 20.
      return new MarkerDrawing(drawingGroup, specification.BoundaryHeight * 0.075, 0);
    }
  }
}
