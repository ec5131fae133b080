/*
 * Creates marker drawings on request and caches them by specification. At construction it finds
 * every type in this assembly that implements IMarkerStyle and creates one instance of each. A
 * request that misses the cache picks the style whose class name matches the specification's
 * style, asks it for the drawing, wraps that drawing with a transparent sizing rectangle into its
 * Image, and stores the result under the specification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using nCrunch.Common;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
  public class MarkerDrawingFactory : IMarkerDrawingFactory
  {
    private readonly IDictionary<MarkerDrawingSpecification, MarkerDrawing> drawings;
    private readonly IList<IMarkerStyle> styles;

    public MarkerDrawingFactory()
    {
      drawings = new Dictionary<MarkerDrawingSpecification, MarkerDrawing>();

      // Each matched type is created through its parameterless constructor; SmallCircle is found
      // through the interface it inherits from Circle.
      styles = GetType().Assembly.GetTypes()
        .Where(t => t.GetInterfaces().Any(i => i == typeof (IMarkerStyle)))
        .Select(Activator.CreateInstance)
        .Cast<IMarkerStyle>()
        .ToList();
    }

    public MarkerDrawing GetDrawingBySpecification(MarkerDrawingSpecification specification)
    {
      // A null result counts as a miss; a hit returns the same cached instance, including its
      // Image.
      var drawing = drawings.TryGet(specification);
      if (drawing != null) return drawing;

      // The enum value's name must equal exactly one style class name; Single throws when none or
      // more than one matches.
      var style = styles.Single(s => s.GetType().Name == specification.Style.ToString());
      drawing = style.GetDrawing(specification);
      AddClosingSquareBracket(specification, drawing);
      drawings.Add(specification, drawing);

      return drawing;
    }

    private void AddClosingSquareBracket(MarkerDrawingSpecification specification, MarkerDrawing drawing)
    {
      var secondaryDrawing = GetSecondaryDrawing(specification);

      var drawingGroup = new DrawingGroup();
      drawingGroup.Children.Add(drawing.Drawing);
      drawingGroup.Children.Add(secondaryDrawing);
      drawingGroup.Freeze();

      drawing.Image = new DrawingImage(drawingGroup);
    }

    private GeometryDrawing GetSecondaryDrawing(MarkerDrawingSpecification specification)
    {
      // The rectangle is fully transparent, so it draws nothing and only enlarges the bounds of
      // the group it is added to.
      var transparentBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
      transparentBrush.Freeze();

      // Its width is 30% of the boundary height and its height is the aligned height: a height of
      // 20 gives 6 by 16.
      var markerWidth = specification.BoundaryHeight*0.3;
      var lineGeometry = new RectangleGeometry(new Rect(0, 0, markerWidth, specification.AlignedBoundaryHeight));
      var pen = new Pen(transparentBrush, 0.6);
      pen.Freeze();

      var secondaryDrawing = new GeometryDrawing(transparentBrush, pen, lineGeometry);
      secondaryDrawing.Freeze();
      return secondaryDrawing;
    }
  }
}
